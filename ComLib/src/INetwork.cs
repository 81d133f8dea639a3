using System.ServiceModel;

namespace ComLib
{
    /// <summary>
    /// Service for network interaction
    /// </summary>
    [ServiceContract]
    public interface INetwork
    {
        /// <summary>
        /// Tries to enable the external network adapter. The service has to be connected to the network. To make sure,
        /// perform a connection probe. On Windows 8 and above, those functions may throw a NotSupportedException.
        /// 
        /// Therefore, check EnvironmentInfo.System.Version.IsWindows81 or IsWindows8
        /// </summary>
        [OperationContract]
        void EnableNetwork();

        /// <summary>
        /// Resets IP settings after an unsuccessful VPN connection
        /// </summary>
        [OperationContract]
        void ResetIpSettings();

        /// <summary>
        /// Append your own entry to the hosts file. The Library will create a backup.
        /// </summary>
        /// <param name="ip">IP to act as an answer</param>
        /// <param name="host">Host to act as a query</param>
        [OperationContract]
        void AddHostsEntry(string ip, string host);

        /// <summary>
        /// Deletes you entry from the hosts file. The function takes either the IP or the host part of the entry as
        /// a search term
        /// </summary>
        /// <param name="host">Search term</param>
        [OperationContract]
        void DeleteHostsEntry(string host);

        /// <summary>
        /// Flushes the ARP cache which may be helpful when business connectivity (like LAN) breaks
        /// </summary>
        [OperationContract]
        void FlushARPCache();

        /// <summary>
        /// Gets the nodes default MAC address
        /// </summary>
        /// <returns>MAC address</returns>
        [OperationContract]
        string GetMACAddress();
    }
}
