#region Using Directives

using System;
using System.Linq;
using System.Net;
using Calmedor.Common;
using IpForwardingInterop;
using NetworkAdapters;
using ProcessCommands;
using ResourceHost;
using Storage;
using VpnNetworking;

#endregion Using Directives

namespace vpnlib.Network
{
    public static class NetworkHelper
    {
        #region Variables

        private static readonly Logger Logger;

        #endregion Variables

        #region Public Methods

        /// <summary>
        /// Flushes the ARP cache.
        /// </summary>
        public static void FlushARPCache()
        {
            // Without a DNS adapter nothing is done and no error is raised.
            var adapter = AdapterList.GetDnsAdapter();
            if (adapter == null)
            {
                return;
            }
            adapter.FlushARPCache();
        }

        /// <summary>
        /// Enables the internet connection.
        /// </summary>
        public static void EnableInternet() => RouteManager.ClearRoutes();

        /// <summary>
        /// Ensures that the specified IPAddresses are no local IPs.
        /// </summary>
        /// <param name="ips">The IPs to check.</param>
        /// <exception cref="ArgumentException">Thrown when one or more specified IPs are local IPs.</exception>
        internal static void ValidateNoLocalAddresses(params IPAddress[] ips)
        {
            // A null array is accepted without error, the same as an empty one.
            if (ips == null)
            {
                return;
            }
            // Only IPv6 link-local, multicast and site-local addresses are rejected; IPv4
            // addresses always pass. Null entries are skipped, so an array of nulls passes too.
            if (ips.Where(ip => ip != null).Any(ip => ip.IsIPv6LinkLocal || ip.IsIPv6Multicast || ip.IsIPv6SiteLocal))
            {
                throw new ArgumentException(GetResourceString(10066));
            }
        }

        /// <summary>
        /// Resets the IP settings.
        /// </summary>
        public static void ResetIpSettings()
        {
            // The reset command differs between Windows Vista or later and older versions.
            var command = OSVersionHelper.IsWindowsVistaOrGreater ? GetResourceString(10190) : GetResourceString(10120);
            CommandRunner.RunAndCollectOutput(command);
        }

        /// <summary>
        /// Adds an hosts file entry.
        /// </summary>
        /// <param name="hostname">The host name.</param>
        /// <param name="ip">The IP address of the host.</param>
        public static void AddHostsEntry(string hostname, string ip)
        {
            var store = new HostsFileStore();
            store.AppendEntry(ip, hostname);
            // The resolver cache is flushed after every hosts-file change so the new mapping takes
            // effect right away rather than after cached lookups expire.
            IpHelperNative.DnsFlushResolverCache();
            Logger.Debug(GetResourceString(10234), hostname, ip);
        }

        /// <summary>
        /// Deletes a hosts file entry.
        /// </summary>
        /// <param name="hostname">The host name.</param>
        public static void DeleteHostsEntry(string hostname)
        {
            var store = new HostsFileStore();
            // Every entry containing the host name is removed, so a name that is part of a longer
            // name matches that entry too.
            var removed = store.RemoveEntriesContaining(hostname);
            IpHelperNative.DnsFlushResolverCache();
            Logger.Debug(GetResourceString(10286), hostname, removed);
        }

        /// <summary>
        /// Deletes the hosts file entries.
        /// </summary>
        public static void DeleteHostsEntries()
        {
            var store = new HostsFileStore();
            var removed = store.RemoveEntriesEndingWith();
            IpHelperNative.DnsFlushResolverCache();
            Logger.Debug(GetResourceString(10370), removed);
        }

        /// <summary>
        /// Gets the Mac address of a local network connection.
        /// </summary>
        /// <returns>The local MAC address.</returns>
        public static string GetMACAddress()
        {
            var dnsAdapter = AdapterList.GetDnsAdapter();
            if (dnsAdapter != null)
            {
                return dnsAdapter.MACAddress;
            }

            // Fallback when no DNS adapter exists: these adapter names are tried in order and the
            // first one found supplies the MAC address.
            string[] adapterNames = {
                GetResourceString(10460),
                GetResourceString(10484),
                GetResourceString(10506),
                GetResourceString(10528)
            };

            foreach (var adapterName in adapterNames)
            {
                // A failed lookup for one name must not stop the loop from trying the remaining
                // names.
                try
                {
                    var adapter = NetworkAdapter.FindAdapterWithRetry(adapterName);
                    if (adapter != null)
                    {
                        return adapter.MACAddress;
                    }
                }
                catch (Exception)
                {
                    // Logging this doesn't make any sense.
                }
            }
            // An empty string, not null, means no adapter was found.
            return string.Empty;
        }

        #endregion Public Methods

        /// <summary>
        /// The logger is created once, before any member is first used, so every method can log.
        /// </summary>
        static NetworkHelper()
        {
            Logger = new Logger(GetResourceString(10558), GetResourceString(98));
        }

        private static string GetResourceString(int id)
        {
            return ResourceStrings.GetString(id);
        }
    }
}
