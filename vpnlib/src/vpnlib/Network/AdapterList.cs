/*
 * Keeps a registry of network adapters keyed by their id string and switches DNS leak avoidance on
 * and off around a VPN connection. A start pass gathers Ethernet and wireless adapters, points
 * every adapter except the VPN one at the expected servers, and writes each adapter's prior
 * servers to a JSON file in the app data folder. A stop pass restores each adapter's saved servers
 * and deletes that file. If a session ends without stopping, RestoreSavedDNS reads the file later,
 * reapplies the servers it holds, and deletes it. All access to the adapter dictionary is
 * serialized on SyncRoot.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using Diagnostics;
using Calmedor.Common;
using Models;
using NetworkAdapters;
using Newtonsoft.Json;
using ResourceHost;

namespace vpnlib.Network
{
	public static class AdapterList
	{
		static AdapterList()
		{
			AdapterList.logger = new Logger("AdapterList", "VPN");
			AdapterList.SyncRoot = new object();
			AdapterList.adapters = new Dictionary<string, NetworkAdapter>();
		}

		///<summary>
		///Restores DNS settings saved to file by an earlier session
		///</summary>
		public static void RestoreSavedDNS()
		{
			if (Configuration.AppDataFolder == null)
			{
				return;
			}
			string path = AdapterList.GetSavedDnsFile();
			if (!File.Exists(path))
			{
				return;
			}
			AdapterList.logger.Info(AdapterList.GetResourceString(6886));
			// The outer finally deletes the file even when it cannot be parsed or holds no list,
			// so a bad file is not retried next session.
			try
			{
				List<HostEntry> list = null;
				try
				{
					list = JsonHelpers.DeserializeFromFile<List<HostEntry>>(path);
					if (list == null)
					{
						return;
					}
				}
				catch (Exception)
				{
					return;
				}
				// Adapters are gathered fresh here because the dictionary may be empty in a new
				// session. Matching to file entries is by id string.
				AdapterList.CollectAdapters();
				lock (AdapterList.SyncRoot)
				{
					foreach (KeyValuePair<string, NetworkAdapter> pair in AdapterList.adapters)
					{
						NetworkAdapter adapter = pair.Value;
						// Only adapters that still hold the leak-avoidance servers (the expected
						// names) are rewritten; adapters absent from the file are left alone.
						if (!adapter.HasExpectedNames())
						{
							continue;
						}
						HostEntry entry = list.FirstOrDefault(e => e.Id == adapter.GetIdString());
						if (entry == null)
						{
							continue;
						}
						adapter.ApplyNames(entry.DnsServers);
					}
				}
			}
			finally
			{
				IOTools.SafeDelete(path);
			}
		}

		///<summary>
		///Stop avoiding DNS leaks
		///</summary>
		public static void StopDNSLeakAvoidense()
		{
			// This and StartDNSLeakAvoidense run the same toggle. The direction comes from
			// isDirty, not from which method was called.
			AdapterList.RunDnsLeakAvoidance();
		}

		///<summary>
		///Start avoiding DNS leaks
		///</summary>
		public static void StartDNSLeakAvoidense()
		{
			AdapterList.RunDnsLeakAvoidance();
		}

		///<summary>
		///Retrieve the VPN adapter
		///</summary>
		///<returns><value>null</value> if no VPN adapter is set</returns>
		internal static NetworkAdapter GetVpnAdapter()
		{
			if (AdapterList.vpnAdapterId == null)
			{
				return null;
			}
			lock (AdapterList.SyncRoot)
			{
				NetworkAdapter adapterInfo;
				if (AdapterList.adapters.TryGetValue(AdapterList.vpnAdapterId, out adapterInfo))
				{
					return adapterInfo;
				}
			}
			return null;
		}

		///<summary>
		///Sets the VPN adapter
		///</summary>
		internal static void SetVpnAdapter(NetworkAdapter value)
		{
			// Clearing stores an empty id rather than null, so GetVpnAdapter still goes on to the
			// dictionary lookup.
			AdapterList.vpnAdapterId = (value != null) ? value.GetIdString() : "";
			if (value == null)
			{
				AdapterList.logger.Debug(AdapterList.GetResourceString(7042));
				return;
			}
			AdapterList.logger.Debug("Resetting adapter DNS {0} (DbgAdapt {1}) (vpnAdapterId={2})", value.GetIndex(), value, AdapterList.vpnAdapterId);
			// Registering through AddAdapter keeps any DNS servers already saved for an adapter
			// with the same id.
			AdapterList.AddAdapter(value);
		}

		///<summary>
		///Retrieve the DNS adapter
		///</summary>
		///<returns><value>null</value> if no DNS adapter is set</returns>
		internal static NetworkAdapter GetDnsAdapter()
		{
			if (AdapterList.dnsAdapterId == null)
			{
				return null;
			}
			lock (AdapterList.SyncRoot)
			{
				NetworkAdapter result;
				if (AdapterList.adapters.TryGetValue(AdapterList.dnsAdapterId, out result))
				{
					return result;
				}
			}
			return null;
		}

		///<summary>
		///Sets the DNS adapter
		///</summary>
		internal static void SetDnsAdapter(NetworkAdapter value)
		{
			AdapterList.dnsAdapterId = (value != null) ? value.GetIdString() : "";
			if (value != null)
			{
				AdapterList.AddAdapter(value);
			}
		}

		private static string GetSavedDnsFile()
		{
			return Path.Combine(Configuration.AppDataFolder, "dnsserv.dat");
		}

		///<summary>
		///Retrieved from system (Ethernet and wireless adapters only)
		///</summary>
		private static void CollectAdapters()
		{
			NetworkInterface[] allNetworkInterfaces = NetworkProbe.GetAllNetworkInterfaces();
			for (int i = 0; i < allNetworkInterfaces.Length; i++)
			{
				NetworkInterface networkInterface = allNetworkInterfaces[i];
				// Other interface types, such as loopback or tunnels, are never registered by this
				// scan.
				if (networkInterface.NetworkInterfaceType == NetworkInterfaceType.Ethernet || networkInterface.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)
				{
					AdapterList.AddAdapter(new NetworkAdapter(networkInterface));
				}
			}
		}

		private static void RunDnsLeakAvoidance()
		{
			NetworkAdapter vpnAdapter = AdapterList.GetVpnAdapter();
			if (vpnAdapter == null)
			{
				return;
			}
			// Once a start pass has run, a stop pass still proceeds even if AvoidDNSLeak was
			// turned off since.
			if (!AdapterList.isDirty && !Configuration.AvoidDNSLeak)
			{
				return;
			}
			// If isDirty is false, this is a start pass; if true, it is a stop pass. For example,
			// the first call after connect starts and saves; the next call restores and clears.
			bool start = !AdapterList.isDirty;
			AdapterList.logger.Debug(AdapterList.GetResourceString(7132) + start.ToString());
			if (start)
			{
				AdapterList.CollectAdapters();
			}
			List<HostEntry> list = new List<HostEntry>();
			lock (AdapterList.SyncRoot)
			{
				foreach (NetworkAdapter adapterInfo in AdapterList.adapters.Values)
				{
					// The adapter returned for the VPN id is skipped by reference, so its DNS
					// servers are left untouched in both directions.
					if (object.ReferenceEquals(adapterInfo, vpnAdapter))
					{
						continue;
					}
					if (!start)
					{
						adapterInfo.RestoreSavedNames();
						continue;
					}
					// ApplyExpectedNames runs before GetSavedNames so each saved entry reflects the
					// adapter's own servers; an empty list is written as null.
					adapterInfo.ApplyExpectedNames();
					IEnumerable<string> savedNames = adapterInfo.GetSavedNames();
					list.Add(new HostEntry
					{
						Id = adapterInfo.GetIdString(),
						Name = adapterInfo.ToString(),
						DnsServers = (savedNames != null && savedNames.Any<string>()) ? savedNames.Select(s => s.ToString()).ToArray<string>() : null
					});
				}
			}
			string path = AdapterList.GetSavedDnsFile();
			if (start)
			{
				// The flag is set before writing the file. RestoreSavedDNS can later read what was
				// written and reapply it in another session.
				AdapterList.isDirty = true;
				AdapterList.logger.Debug("Collected DNS settings of {0} adapters", list.Count);
				JsonHelpers.SerializeToFile(list, path);
			}
			else
			{
				AdapterList.isDirty = false;
				// After a stop pass restores the servers in memory, the file is no longer needed
				// and is removed.
				IOTools.SafeDelete(path);
			}
			AdapterList.logger.Debug(AdapterList.GetResourceString(7338));
		}

		private static void AddAdapter(NetworkAdapter value)
		{
			lock (AdapterList.SyncRoot)
			{
				NetworkAdapter adapterInfo = null;
				// When an adapter with the same id is already known, the new object replaces it
				// but inherits its saved servers. A re-scan during a start pass therefore keeps
				// the values saved earlier.
				if (AdapterList.adapters.TryGetValue(value.GetIdString(), out adapterInfo))
				{
					AdapterList.adapters[value.GetIdString()] = value;
					value.SetSavedNames(adapterInfo.GetSavedNames());
				}
				else
				{
					AdapterList.adapters.Add(value.GetIdString(), value);
				}
			}
		}

		private static string GetResourceString(int id)
		{
			return ResourceStrings.GetString(id);
		}

		private static readonly Logger logger;

		///<summary>
		///Id of the VPN adapter
		///</summary>
		private static string vpnAdapterId;

		///<summary>
		///Id of the DNS adapter
		///</summary>
		private static string dnsAdapterId;

		/// <summary>
		/// SyncRoot guards the adapters dictionary. The id fields and isDirty are read and written
		/// outside it.
		/// </summary>
		private static readonly object SyncRoot;

		/// <summary>
		/// Keyed by GetIdString(). A later adapter with the same id replaces the stored one through
		/// AddAdapter.
		/// </summary>
		private static readonly Dictionary<string, NetworkAdapter> adapters;

		/// <summary>
		/// True between a start pass and the stop pass that follows it, and used to pick the
		/// direction of the next toggle.
		/// </summary>
		private static bool isDirty;
	}
}
