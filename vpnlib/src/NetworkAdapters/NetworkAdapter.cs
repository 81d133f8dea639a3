/*
 * Wraps one network interface so its DNS servers, route metric and ARP cache can be read and
 * changed. Each constructor locates a NetworkInterface and stores a delegate that later finds the
 * matching Win32_NetworkAdapterConfiguration WMI object. DNS servers are read through
 * RegistryHelper by interface id and written either through WMI, when DHCP is enabled, or back
 * through RegistryHelper. ApplyExpectedNames stores the current servers in _savedNames before
 * applying the two fixed names, and RestoreSavedNames applies and clears them, so those calls
 * belong in that order. FindAdapterWithRetry maps a target host to the interface Windows would
 * route it through, retrying while the network is unreachable.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using CollectionExtensions;
using Diagnostics;
using Calmedor.Common;
using IpForwardingInterop;
using NetworkInterop;
using ProcessCommands;
using RegistryTools;
using ResourceHost;
using vpnlib.Network;

namespace NetworkAdapters
{
	internal class NetworkAdapter : AdapterInfoBase
	{
		private static readonly Logger _logger;
		private static readonly string[] _expectedNames;
		private NetworkInterface _adapter;
		/// <summary>
		/// Returns the WMI configuration object for this adapter, or null when none matches; the
		/// caller owns and disposes the result.
		/// </summary>
		private readonly Func<ManagementObject> _adapterfinder;
		/// <summary>
		/// Null until something is saved; RestoreSavedNames sets it back to null after applying it.
		/// </summary>
		private string[] _savedNames;

		public NetworkAdapter(int index)
		{
			_adapter = GetNetworkInterfaces().FirstOrDefault(n => n.GetInterfaceIndex() == index);
			if (_adapter == null)
				throw new ArgumentException(GetResourceString(8494));

			// The lambda reads _adapter only when it is invoked, so after Refresh it searches with
			// the current interface data.
			_adapterfinder = () => FindNicConfiguration(this);
		}

		public NetworkAdapter(string id)
		{
			if (id == null)
				throw new ArgumentNullException("id");

			_adapter = GetNetworkInterfaces().FirstOrDefault(n => n.Id.Equals(id));
			if (_adapter == null)
				throw new ArgumentException(GetResourceString(8604));

			_adapterfinder = () => FindNicConfiguration(this);
		}

		/// <summary>
		/// adaptername is only used later, to match a WMI property; networkname selects the
		/// interface itself.
		/// </summary>
		public NetworkAdapter(string adaptername, string networkname)
		{
			if (adaptername == null)
				throw new ArgumentNullException("tap adapter name missing");

			if (networkname == null)
				throw new ArgumentNullException("networkname");

			var interfaces = GetNetworkInterfaces();

			if (OSVersionHelper.IsWindowsVistaOrGreater)
				_adapter = interfaces.FirstOrDefault(n => n.Name == networkname);
			else
				foreach (var adapter in interfaces.Where(n => n.NetworkInterfaceType == NetworkInterfaceType.Ppp))
				{
					_adapter = adapter;
					// Before Vista, the last PPP interface wins unless one has Name equal to Id,
					// which stops the loop: for PPP interfaces A, B (Name == Id), C the result is
					// B; with no such match it is C.
					if (adapter.Name == adapter.Id)
						break;
				}

			if (_adapter == null)
				throw new ArgumentException(GetResourceString(8752));

			_adapterfinder = () => FindWin32Config("Win32_NetworkAdapterConfiguration",
				r => Convert.ToString(r.Properties[GetResourceString(13352)].Value) == adaptername);
		}

		private static NetworkInterface[] GetNetworkInterfaces()
		{
			return NetworkProbe.GetAllNetworkInterfaces();
		}

		public NetworkAdapter(NetworkInterface adapter)
		{
			if (adapter == null)
				throw new ArgumentNullException("adapter");

			// PPP interfaces are refused here, and the message points callers to the lookup by
			// target address.
			if (adapter.NetworkInterfaceType == NetworkInterfaceType.Ppp)
				throw new ArgumentException("Use NetworkAdapter.GetByTargetAddress.");

			_adapter = adapter;
			_adapterfinder = () => FindNicConfiguration(this);
		}

		/// <summary>
		/// Gets the MAC address.
		/// </summary>
		/// <value>The MAC address.</value>
		public string MACAddress
		{
			// PhysicalAddress.ToString gives the hex digits with no separators, for example
			// "00155D010203".
			get { return _adapter.GetPhysicalAddress().ToString(); }
		}

		/// <summary>
		/// Gets the bytes received.
		/// </summary>
		/// <returns>The bytes received.</returns>
		public override long GetBytesReceived()
		{
			// Counts only IPv4 traffic on this interface.
			return _adapter.GetIPv4Statistics().BytesReceived;
		}

		/// <summary>
		/// Gets the bytes sent.
		/// </summary>
		/// <returns>The bytes sent.</returns>
		public override long GetBytesSent()
		{
			return _adapter.GetIPv4Statistics().BytesSent;
		}

		/// <summary>
		/// Gets the ID.
		/// </summary>
		/// <returns>The ID.</returns>
		public string GetIdString()
		{
			return _adapter.Id;
		}

		/// <summary>
		/// Reads the interface again, so its state, addresses and counters are current; the
		/// interface keeps its id while the adapter exists.
		/// </summary>
		public void Refresh()
		{
			// If the interface has vanished, the old snapshot is kept rather than being set to
			// null.
			var current = GetNetworkInterfaces().FirstOrDefault(n => n.Id.Equals(_adapter.Id));
			if (current != null)
				_adapter = current;
		}

		public string[] GetSavedNames()
		{
			return _savedNames;
		}

		public void SetSavedNames(string[] value)
		{
			_savedNames = value;
		}

		/// <summary>
		/// Makes up to ten attempts, 500 ms apart, but only while the wrapped cause is Win32 error
		/// 1231; any other failure, and a 1231 on the tenth attempt, is rethrown at once, so the
		/// waiting adds up to at most 9 × 500 = 4.5 s.
		/// </summary>
		public static NetworkAdapter FindAdapterWithRetry(object ip)
		{
			const int maxRetryTime = 10;
			const int ERROR_NETWORK_UNREACHABLE = 1231;
			for (var i = 0; i < maxRetryTime; ++i)
			{
				try
				{
					return FindAdapterForTarget(ip);
				}
                catch (GetAdapterForTargetException e)
                {
                    var innerw32ex = e.InnerException as System.ComponentModel.Win32Exception;
                    if (innerw32ex != null)
                    {
                        if (innerw32ex.NativeErrorCode == ERROR_NETWORK_UNREACHABLE && i != maxRetryTime - 1)
                        {
                            System.Threading.Thread.Sleep(500);
                            continue;
                        }
                    }
                    throw;
                }
            }
			return FindAdapterForTarget(ip);
		}

		/// <summary>
		/// ip must be a string; a literal address is used as it is, otherwise the name is resolved
		/// through DNS and its first address is taken. Every failure, including a failed cast, is
		/// wrapped in GetAdapterForTargetException with the original as inner exception, which is
		/// what the retry loop inspects.
		/// </summary>
		private static NetworkAdapter FindAdapterForTarget(object ip)
		{
			try
			{
				IPAddress ipAddress;
				if (!IPAddress.TryParse((string)ip, out ipAddress))
				{
					var p = Dns.GetHostEntry((string)ip);
					if (p.AddressList.Length == 0)
						throw new Exception("reverse translation failed");
					ipAddress = p.AddressList[0];
				}

				// GetBestInterface takes the address by value in network byte order: the address
				// bytes as they are, read as a UInt32.
				var addr = BitConverter.ToUInt32(ipAddress.GetAddressBytes(), 0);

				int index;
				var i = IpHelperNative.GetBestInterface(addr, out index);
				// A nonzero return is a Win32 error code; wrapping it in Win32Exception exposes it
				// as NativeErrorCode to the retry loop.
				if (i != 0)
				{
					_logger.Error("Win32Error: {0}", i);
					throw new System.ComponentModel.Win32Exception(i);
				}
				else
					return new NetworkAdapter(index);
			}
			catch (Exception e)
			{
				throw new GetAdapterForTargetException(e.Message, e);
			}
		}

		public void SaveDNS()
		{
			// Only the first two configured servers are kept.
			SetSavedNames(FindDNS().Take(2).ToArray());
		}

		public void ApplyNames(string[] dns)
		{
			// A failed or empty lookup only logs a warning and returns, leaving the settings
			// unchanged; the finally block disposes the WMI object on every path.
			var nicConfig = TryFindNicConfiguration();
			try
			{
				if (nicConfig == null)
				{
					_logger.Warn("no network adapter found for mac address \"{0}\"", ToString());
					return;
				}

				// DHCP-enabled adapters are set through WMI; statically configured ones are
				// written through RegistryHelper under the interface id.
				if (Convert.ToBoolean(nicConfig.Properties["DHCPEnabled"].Value))
					SetDnsServerSearchOrder(nicConfig, dns);
				else
					RegistryHelper.WriteStringListValue(GetIdString(), dns);
			}
			finally
			{
				if (nicConfig != null)
					nicConfig.Dispose();
			}
		}

		private string[] FindDNS()
		{
			return RegistryHelper.ReadStringList(GetIdString());
		}

		/// <summary>
		/// Sets the metric.
		/// </summary>
		/// <param name="metric">The metric.</param>
		public void SetMetric(int metric)
		{
			// Has no effect before Vista.
			if (!OSVersionHelper.IsWindowsVistaOrGreater)
				return;

			_logger.Debug("set metric of interface index {0} (\"{1}\")", metric, _adapter.Name);
			// Double quotes are stripped from the name so it can be wrapped in quotes for netsh.
			var quotedName = "\"" + _adapter.Name.Replace("\"", string.Empty) + "\"";
			CommandRunner.RunAndCollectOutput(string.Format("netsh interface ip set interface {0} metric={1}", quotedName, metric));
		}

		public bool HasExpectedNames()
		{
			var dns = FindDNS();
			if (dns.Length != _expectedNames.Length)
				return false;

			// The comparison is ordered: servers {b, a} against expected {a, b} gives false.
			return !dns.Where((t, i) => !t.Equals(_expectedNames[i])).Any();
		}

		public void ApplyExpectedNames()
		{
			// The current servers are saved before the expected ones are applied, so RestoreSavedNames
			// can put them back.
			SetSavedNames(FindDNS());
			ApplyNames(_expectedNames);
		}

		public void RestoreSavedNames()
		{
			// If nothing was saved, the null array is passed on to ApplyNames.
			ApplyNames(GetSavedNames());
			SetSavedNames(null);
		}

		/// <summary>
		/// Gets the index.
		/// </summary>
		/// <returns>The index.</returns>
		public uint GetIndex()
		{
			return _adapter.GetInterfaceIndex();
		}

		/// <summary>
		/// Gets the name.
		/// </summary>
		/// <value>The name.</value>
		public string Name
		{
			get { return _adapter.Name; }
		}

		public void FlushARPCache()
		{
			uint iface;
			uint result;
			iface = _adapter.GetInterfaceIndex();
			// An index of 0 is treated as unsupported, and the NotSupportedException is raised
			// before any flush is tried.
			if (iface == 0)
				throw new NotSupportedException("Windows 98");
			result = IpHelperNative.FlushIpNetTable(iface);
			if (result == 0)
				return;
			_logger.Warn("interface {0} ({1}) -> {2}", _adapter.Name, iface, result);
			// On Vista or later a failed flush is only logged; earlier systems fall back to a
			// command taken from resources.
			if (OSVersionHelper.IsWindowsVistaOrGreater)
				return;
			_logger.Info(GetResourceString(9542));
			CommandRunner.RunAndCollectOutput(GetResourceString(9596));
		}

		public override string ToString()
		{
			return Name;
		}

		/// <summary>
		/// Sets the DNS server search order through WMI.
		/// </summary>
		/// <param name="nicConfig">nic configuration.</param>
		/// <param name="dns">dns.</param>
		private void SetDnsServerSearchOrder(ManagementObject nicConfig, string[] dns)
		{
			var inargs = nicConfig.GetMethodParameters("SetDNSServerSearchOrder");

			// If any entry is null or empty, the whole list is replaced by null rather than sent
			// partly filled.
			if (NullCheckExtensions.ContainsNullOrEmpty<string>(dns))
			{
				inargs["DNSServerSearchOrder"] = null;
			}
			else
			{
				inargs["DNSServerSearchOrder"] = dns;
			}

			var result = Convert.ToUInt32(nicConfig.InvokeMethod("SetDNSServerSearchOrder", inargs, null)["ReturnValue"]);
			// Return values 0 and 84 pass silently; any other value is logged but not thrown.
			if (result != 0 && result != 84)
				_logger.Warn(GetResourceString(9776), _adapter.Name, result);
		}

		/// <summary>
		/// Instances that do not match are disposed inside the loop, so the caller owns only the
		/// object that is returned.
		/// </summary>
		private static ManagementObject FindWin32Config(string className, Func<ManagementObject, bool> c)
		{
			using (var managementClass = new ManagementClass(className))
			using (var instances = managementClass.GetInstances())
			{
				// Only the match is handed on; every other instance is released here.
				foreach (ManagementObject instance in instances)
				{
					if (c(instance))
						return instance;
					instance.Dispose();
				}
				return null;
			}
		}

		/// <summary>
		/// Finds the nic configuration by interface index, or by MAC address before Windows Vista.
		/// </summary>
		/// <param name="owner">The adapter.</param>
		/// <returns></returns>
		private static ManagementObject FindNicConfiguration(NetworkAdapter owner)
		{
			NetworkInterface adapter = owner._adapter;
			if (OSVersionHelper.IsWindowsVistaOrGreater)
			{
				var index = adapter.GetInterfaceIndex();
				return FindWin32Config("Win32_NetworkAdapterConfiguration",
					r => Convert.ToUInt32(r.Properties["Index"].Value) == index);
			}

			// Bytes are joined as uppercase hex pairs, for example 00 15 5D becomes "00-15-5D",
			// and the string is compared with the WMI MACAddress value exactly.
			var mac = string.Join("-", adapter.GetPhysicalAddress().GetAddressBytes().Select(x => x.ToString("X2")).ToArray());
			return FindWin32Config("Win32_NetworkAdapterConfiguration", r =>
				       {
					       var tapMac = Convert.ToString(r.Properties["MACAddress"].Value);
					       return tapMac == mac;
				       });
		}

		private ManagementObject TryFindNicConfiguration()
		{
			try
			{
				// Any exception from the lookup is logged and turned into null, so ApplyNames
				// never fails on it.
				return _adapterfinder();
			}
			catch (Exception e)
			{
				_logger.Warn("network adapter configuration lookup failed: {0}", e.Message);
				return null;
			}
		}

		private static string GetResourceString(int id)
		{
			return ResourceStrings.GetString(id);
		}

		/// <summary>
		/// Both static fields are filled from resource strings before any instance or static method
		/// runs.
		/// </summary>
		static NetworkAdapter()
		{
			#region Initialize Logger

			_logger = new Logger("AdapterWrapper", GetResourceString(98));
			#endregion

			// These two names are the values HasExpectedNames compares against and ApplyExpectedNames
			// applies.
			_expectedNames = new[] { GetResourceString(10002), GetResourceString(10034) };
		}
	}
}
