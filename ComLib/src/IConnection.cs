using System.Net;
using System.ServiceModel;

namespace ComLib
{
    /// <summary>
    /// Connection Session
    /// </summary>
    [ServiceContract(SessionMode = SessionMode.Required, CallbackContract = typeof(IConnectionCallback))]
    public interface IConnection
    {
        #region Connection

        /// <summary>
        /// Preparation step. Only required if you want to use RAS as your connection method.
        /// </summary>
        /// <param name="path">RAS book path on remote PC</param>
        [OperationContract]
        void PrepareRasBook(string path);

        /// <summary>
        /// Connects to a certain server.
        /// </summary>
        [OperationContract]
        void Connect(ConnectOptions options);

        /// <summary>
        /// Disconnect from a certain server
        /// </summary>
        [OperationContract]
        void Disconnect(bool hard);

        /// <summary>
        /// Updates the DNS server of the current active VPN adapater
        /// </summary>
        /// <param name="dnsServer"></param>
        [OperationContract]
        void UpdateDNSOnActiveConnection(IPAddress[] dnsServer);

        /// <summary>
        /// PPTP/L2TP/SSTP/IKEv2/OpenVPN uses RasPhonebook for establishing the connections. If there are any unknown external connections, those can cause
        /// problems. This function returns true if there are external connections and terminates all established ones.
        /// </summary>
        /// <returns>True if an external VPN connection existed</returns>
        [OperationContract]
        bool CheckforExistingRASConnections();

        /// <summary>
        /// Gets current connection state synchronously
        /// </summary>
        /// <returns>Connection state</returns>
        [OperationContract]
        ConnectionState GetCurrentConnectionState();
        #endregion
    }
}
