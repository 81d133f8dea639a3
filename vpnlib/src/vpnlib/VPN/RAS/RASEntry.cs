using System.Net;
using CollectionExtensions;
using ComLib;
using DotRas;
using vpnlib.Network;

namespace vpnlib.VPN.RAS
{
	/// <summary>
	/// Each setter changes the wrapped DotRas entry, and it is written to the phonebook only
	/// through Update.
	/// </summary>
	public class RASEntry
	{
		// utils variable
		private readonly RasEntry entry;

		#region init

		internal RASEntry(RasEntry e)
		{
			entry = e;
		}

		internal RASEntry(string name, string host, VPNProtocol protocol, out RasEntry new_entry)
		{
			entry = RasEntry.CreateVpnEntry(name, host, RASHelper.ToRasStrategy(protocol), RASHelper.FindDevice(protocol));
			new_entry = entry;
		}

		#endregion

		#region getters

		internal IPAddress[] DnsAddresses => new[] {entry.DnsAddress, entry.DnsAddressAlt};

		/// <summary> Vpn Name </summary>
		public string EntryName => entry.Name;

		/// <summary> Remote server </summary>
		internal string PhoneNumber => entry.PhoneNumber;

		/// <summary> VPN protocol used </summary>
		internal VPNProtocol VpnProtocol => RASHelper.ToVpnProtocol(entry.VpnStrategy);

		/// <summary> RAS Entry </summary>
		internal RasEntry GetEntry => entry;

		#endregion

		#region bool

		/// <param name="server">Where to connect</param>
		public void UpdateServer(string server)
		{
			entry.PhoneNumber = server;
			Update();
		}

		/// <param name="restart_vpn">Save the entry to apply changes</param>
		public void UpdateDNS(IPAddress[] dnses, bool restart_vpn = true)
		{
			var settings = new DnsSettings
			{
				DnsServers = dnses,
				RegisterWithDns = true
			};

			// no settings
			if (NullCheckExtensions.ContainsNullOrEmpty<IPAddress>(settings.DnsServers))
			{
				entry.DnsAddress = null;
				entry.DnsAddressAlt = null;
			}
			// use a static dns server
			else
			{
				NetworkHelper.ValidateNoLocalAddresses(settings.DnsServers);

				entry.DnsAddress = settings.DnsServers[0];
				// With one server the alternate is cleared to null, so an old second server is
				// never kept.
				entry.DnsAddressAlt = settings.DnsServers.Length >= 2 ? settings.DnsServers[1] : null;
			}

			entry.Options.RegisterIPWithDns = settings.RegisterWithDns;
			// UseSuffix and DnsSuffix are never set on this DnsSettings, so every call writes
			// false and a null suffix to the entry, clearing any earlier suffix.
			entry.Options.UseDnsSuffixForRegistration = settings.UseSuffix;
			entry.DnsSuffix = settings.DnsSuffix;

			if (restart_vpn)
				Update();
		}

		/// <summary>
		/// Update credentials, authentication protocols and other
		/// settings related to logging in
		/// </summary>
		internal void UpdateSecurity(CredentialOptions auth, bool save_entry = true)
		{
			// auth setting
			entry.Options.RequireChap = auth.RequireChap;
			entry.Options.RequireMSEncryptedPassword = auth.RequireMSEncryptedPasswd;
			entry.Options.RequireMSChap = auth.RequireMSChap;
			entry.Options.RequireMSChap2 = auth.RequireMSChap2;

			// whether to use a pre-shared key
			if (auth.PreSharedKeyType != PreSharedKeyType.None)
			{
				// Any type other than DDM (demand dial) or Server (router) uses the client key.
				var key_type = RasPreSharedKey.Client;
				switch (auth.PreSharedKeyType)
				{
					case PreSharedKeyType.DDM:
						key_type = RasPreSharedKey.Demand;
						break;

					case PreSharedKeyType.Server:
						key_type = RasPreSharedKey.Ddm;
						break;
				}

				// A kind of None turns UsePreSharedKey off again below.
				entry.Options.UsePreSharedKey = true;

				// save credentials
				entry.UpdateCredentials(key_type, auth.PreSharedKey);
			}
			else
				entry.Options.UsePreSharedKey = false;

			if (save_entry)
				Update();
		}

		internal void UpdateAdvancedSettings(EntryOption settings)
		{
			entry.RedialCount = settings.RedialCount;
			entry.RedialPause = settings.RedialPause;
			entry.VpnStrategy = RASHelper.ToRasStrategy(settings.Protocol);
			entry.Device = RASHelper.FindDevice(settings.Protocol);
			entry.Options.RemoteDefaultGateway = settings.UseRemoteDefaultGateway;
			// Redial on drop is always turned off here, whatever the settings hold.
			entry.Options.ReconnectIfDropped = false;

			if (settings.LoginCredentials != null)
				UpdateSecurity(settings.LoginCredentials, false);

			UpdateCommonProperties(false);
			Update();
		}

		public void UpdateCommonProperties(bool update_all = true)
		{
			entry.Options.SecureClientForMSNet = true;
			entry.Options.SecureFileAndPrint = true;
			entry.NetworkProtocols.IPv6 = false;
			if (!update_all) return;

			Update();
		}

		/// <summary>
		/// Set commonly used properties and save the entry
		/// </summary>
		private void Update()
		{
			entry.EntryType = RasEntryType.Vpn;

			// An entry without a device gets the one of its strategy; UpdateAdvancedSettings sets
			// the device along with the protocol.
			if (entry.Device == null || string.IsNullOrEmpty(entry.Device.Name))
				entry.Device = RASHelper.FindDevice(VpnProtocol);

			entry.FramingProtocol = RasFramingProtocol.Ppp;
			entry.Update();
		}
		#endregion

		private class DnsSettings
		{
			public IPAddress[] DnsServers { get; set; }

			public string DnsSuffix { get; set; }

			public bool RegisterWithDns { get; set; }

			public bool UseSuffix { get; set; }
		}
	}
}
