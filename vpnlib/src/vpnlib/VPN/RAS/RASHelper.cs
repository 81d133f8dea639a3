/*
 * Converts between the library's VPN protocol enum and DotRas strategies, finds the RAS VPN device
 * for a protocol, and builds default connection entries. GetSupportedProtocols picks the offered
 * protocols from OS version checks. ToRasStrategy and ToVpnProtocol are inverse mappings over the
 * same four protocols. FindDevice, GetProtocolName and BuildEntry take their protocol-specific
 * strings from the shared resource table through GetResourceValue. The class keeps no state, so
 * calls can come in any order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using DotRas;
using Calmedor.Common;
using System.Security.Principal;
using System.Management;
using Newtonsoft.Json;

namespace vpnlib.VPN.RAS
{
    public static class RASHelper
    {
        /// <summary>
        /// Yields in a fixed order: IKEV2 or L2TP first, then SSTP if the Vista check passes, then
        /// PPTP in every case. Where both checks pass the result is IKEV2, SSTP, PPTP; where
        /// neither passes it is L2TP, PPTP.
        /// </summary>
        public static IEnumerable<ComLib.VPNProtocol> GetSupportedProtocols()
        {
            // L2TP is offered only when IKEV2 is not, so the two are never both in the result.
            if (OSVersionHelper.IsWindows7OrGreater)
                yield return ComLib.VPNProtocol.IKEV2;
            else
                yield return ComLib.VPNProtocol.L2TP;

            if (OSVersionHelper.IsWindowsVistaOrGreater)
                yield return ComLib.VPNProtocol.SSTP;

            yield return ComLib.VPNProtocol.PPTP;
        }

        /// <summary>
        /// Any value outside the four protocols throws NotSupportedException rather than falling
        /// back to a default strategy.
        /// </summary>
        internal static RasVpnStrategy ToRasStrategy(ComLib.VPNProtocol protocol)
        {
            switch (protocol)
            {
                case ComLib.VPNProtocol.IKEV2:
                    return RasVpnStrategy.IkeV2Only;
                case ComLib.VPNProtocol.PPTP:
                    return RasVpnStrategy.PptpOnly;
                case ComLib.VPNProtocol.L2TP:
                    return RasVpnStrategy.L2tpOnly;
                case ComLib.VPNProtocol.SSTP:
                    return RasVpnStrategy.SstpOnly;
                default:
                    throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Reverses ToRasStrategy; strategies that allow more than one protocol are not mapped and
        /// throw NotSupportedException.
        /// </summary>
        internal static ComLib.VPNProtocol ToVpnProtocol(RasVpnStrategy vpnStrategy)
        {
            switch (vpnStrategy)
            {
                case RasVpnStrategy.PptpOnly:
                    return ComLib.VPNProtocol.PPTP;
                case RasVpnStrategy.L2tpOnly:
                    return ComLib.VPNProtocol.L2TP;
                case RasVpnStrategy.SstpOnly:
                    return ComLib.VPNProtocol.SSTP;
                case RasVpnStrategy.IkeV2Only:
                    return ComLib.VPNProtocol.IKEV2;

                default:
                    throw new NotSupportedException();
            }
        }

        /// <summary>
        /// The protocol selects a resource string, which is lowercased so the device match below
        /// ignores case.
        /// </summary>
        internal static RasDevice FindDevice(ComLib.VPNProtocol protocol)
        {
            string vpnDeviceName;
            switch (protocol)
            {
                case ComLib.VPNProtocol.IKEV2:
                    vpnDeviceName = GetResourceValue(3098).ToLower();
                    break;
                case ComLib.VPNProtocol.PPTP:
                    vpnDeviceName = GetResourceValue(3116).ToLower();
                    break;
                case ComLib.VPNProtocol.L2TP:
                    vpnDeviceName = GetResourceValue(3132).ToLower();
                    break;
                case ComLib.VPNProtocol.SSTP:
                    vpnDeviceName = GetResourceValue(3148).ToLower();
                    break;
                default:
                    throw new NotSupportedException();
            }
            // Takes the first VPN-type device whose lowercased name contains that string; First
            // throws InvalidOperationException if no device matches.
            return RasDevice.GetDevices().First(d =>
            d.DeviceType == RasDeviceType.Vpn &&
            d.Name.ToLower().Contains(vpnDeviceName));
        }

        /// <summary>
        /// Unlike the other lookups, an unmapped protocol returns an empty string here instead of
        /// throwing.
        /// </summary>
        internal static string GetProtocolName(ComLib.VPNProtocol protocol)
        {
            switch (protocol)
            {
                case ComLib.VPNProtocol.PPTP:
                    return GetResourceValue(3164);
                case ComLib.VPNProtocol.L2TP:
                    return GetResourceValue(3192);
                case ComLib.VPNProtocol.IKEV2:
                    return GetResourceValue(3220);
                case ComLib.VPNProtocol.SSTP:
                    return GetResourceValue(3250);

            }
            return "";
        }

        /// <summary>
        /// Every entry gets no redials, no redial pause and the remote default gateway, and takes
        /// its server from the resource table before any protocol-specific settings are applied.
        /// </summary>
        internal static ComLib.EntryOption BuildEntry(ComLib.VPNProtocol protocol)
        {
            var config = new ComLib.EntryOption();
            config.RedialCount = 0;
            config.RedialPause = 0;
            config.UseRemoteDefaultGateway = true;
            config.Server = GetResourceValue(3278);

            switch (protocol)
            {
                case ComLib.VPNProtocol.IKEV2:
                    config.Protocol = ComLib.VPNProtocol.IKEV2;
                    // IKEV2 keeps the default credential options, with no MS-CHAP flags set here.
                    config.LoginCredentials = new ComLib.CredentialOptions();
                    break;
                case ComLib.VPNProtocol.PPTP:
                    config.Protocol = ComLib.VPNProtocol.PPTP;
                    // PPTP, L2TP and SSTP turn off MS-CHAP and require MS-CHAPv2.
                    var pptpOptions = new ComLib.CredentialOptions();
                    pptpOptions.RequireMSChap = false;
                    pptpOptions.RequireMSChap2 = true;
                    config.LoginCredentials = pptpOptions;
                    break;
                case ComLib.VPNProtocol.L2TP:
                    config.Protocol = ComLib.VPNProtocol.L2TP;
                    var l2tpOptions = new ComLib.CredentialOptions();
                    l2tpOptions.RequireMSChap = false;
                    l2tpOptions.RequireMSChap2 = true;
                    // Only L2TP carries a pre-shared key, read from resources and marked as a
                    // client key.
                    l2tpOptions.PreSharedKey = GetResourceValue(3312);
                    l2tpOptions.PreSharedKeyType = ComLib.PreSharedKeyType.Client;
                    config.LoginCredentials = l2tpOptions;
                    break;
                case ComLib.VPNProtocol.SSTP:
                    config.Protocol = ComLib.VPNProtocol.SSTP;
                    var sstpOptions = new ComLib.CredentialOptions();
                    sstpOptions.RequireMSChap = false;
                    sstpOptions.RequireMSChap2 = true;
                    config.LoginCredentials = sstpOptions;
                    break;
                default:
                    // An unmapped protocol yields null rather than an exception, so callers must
                    // check the result before using it.
                    return null;
            }
            return config;
        }

        /// <summary>
        /// Looks up a string from the shared resource table by id.
        /// </summary>
        internal static string GetResourceValue(int id)
        {
            // Every protocol-specific string in this class passes through this lookup.
            return ResourceHost.ResourceStrings.GetString(id);
        }
    }
}
