using System;
using System.ServiceModel;

namespace ComLib
{
    /// <summary>
    /// Service for advanced configurations
    /// </summary>
    [ServiceContract]
    public interface IConfiguration
    {
        #region Configure
        /// <summary>
        /// Sets the application data folder. Not required, but in special cases (like Windows 8 Store App) useful.
        /// </summary>
        /// <param name="path">The directory containing the lib as well as Windows-dependend executable files</param>
        [OperationContract]
        void SetAppDataFolder(string path);

        /// <summary>
        /// Determines if all connections (also those created after the request) should only be made over the VPN connection. If
        /// the VPN connection is lost due to network loss, the lib does <i>not</i> return to the normal state. This ensures that
        /// no data will get leaked through a non-VPN connection
        /// </summary>
        /// <param name="block">True to block, false otherwise</param>
        [OperationContract]
        void BindVPN(bool block);

        /// <summary>
        /// Ensures that no DNS queries will get leaked
        /// </summary>
        /// <param name="avoid">True to avoid</param>
        [OperationContract]
        void AvoidDNSLeak(bool avoid);

        /// <summary>
        /// Determines, if the service running under the up access process should also limit all incoming connections to the
        /// VPN interface only.
        /// </summary>
        /// <remarks>
        /// Works only on Windows 7 / 8 / 8.1 and Server 2008 / 2012 / 2012 R2
        /// </remarks>
        /// <exception cref="InvalidOperationException">if Windows Firewall could not be opened</exception>
        [OperationContract]
        void LimitConnectionToVpn(bool value);

        /// <summary>
        /// Returns a sorted collection of all supported protocols ordered by weight for the current platform.
        /// </summary>
        /// <returns>Supported protocols sorted by weight</returns>
        [OperationContract]
        VPNProtocol[] GetSupportedProtocols();

        /// <summary>
        /// Gets the version of the lib loaded by the service
        /// </summary>
        /// <returns>Version</returns>
        [OperationContract]
        string GetVersion();

        /// <summary>
        /// Gets a Machine-specific token. Throws an exception if no ID could be determined.
        /// </summary>
        /// <returns>Machine ID</returns>
        [OperationContract]
        string GetMachineID();

        /// <summary>
        /// Turn on traffic monitoring. This periodically calls the TrafficUpdate callback
        /// </summary>
        /// <param name="trafficMonitorParams"></param>
        [OperationContract]
        void TrafficMonitor(TrafficMonitorParams trafficMonitorParams);

        /// <summary>
        /// Every time Windows is doing anything regarding reconnecting and whatever, the service does *not* reconnect
        /// to the established *VPN connection*. Think of a simple firewall package send through a L2TP/IPSec connection. The
        /// connection state is lost immediently but no reconnect will be triggered. This is a special hook which makes sure that
        /// this event gets loged and (if requested) a reconnection will be made.
        /// </summary>
        /// <remarks>
        /// Attention: Use with care. This may cause infinite loops.
        /// </remarks>
        /// <param name="reconnectIfConnectionDrops">True to reconnect</param>
        [OperationContract]
        void ReconnectIfConnectionDrops(bool reconnectIfConnectionDrops);

        /// <summary>
        /// Overrides the default MTU limit of 1500
        /// </summary>
        /// <param name="mtu">The new MTU limit (null to disable)</param>
        /// <remarks>
        /// Only works for L2TP/IPsec and PPTP (current algorithm) and throws for Windows 8 and 8.1
        /// </remarks>
        [OperationContract]
        void VPNAdapaterMTU(int? mtu);

        /// <summary>
        /// When using ComLib with a VPN connection established through RAS, you don't have to worry about
        /// sleep mode anymore. ComLib provides a hook here which prevents Windows sleep mode when a RAS session
        /// please see here: http://msdn.microsoft.com/en-us/library/windows/desktop/ee210609(v=vs.85).aspx
        /// We are requesting ES_AWAYMODE_REQUIRED / ES_CONTINUOUS so it is still primary a problem for the application
        /// to ensure that sleep effect in mobile devices, which do not support sleep mode and battery preserve power modes.
        /// </summary>
        /// <param name="allow"></param>
        [OperationContract]
        void AllowSleepWhenRasManActive(bool allow);

        /// <summary>
        /// Stores a free-form string which is passed to the configuration every time the service starts
        /// </summary>
        /// <param name="settings">Settings</param>
        [OperationContract]
        void StoreUserSettings(string settings);
        #endregion
    }
}
