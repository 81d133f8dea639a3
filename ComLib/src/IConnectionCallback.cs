using System.ServiceModel;

namespace ComLib
{
    /// <summary>
    /// Describes all the callbacks that the client receives
    /// </summary>
    [ServiceContract]
    public interface IConnectionCallback
    {
        /// <summary>
        /// This callback notifies the underlying application about a state change. The callback connection_StateChanged
        /// is never ignored.
        /// </summary>
        /// <param name="state">New State</param>
        [OperationContract(IsOneWay = true)]
        void ConnectionStateChanged(ConnectionStateChanged state);

        /// <summary>
        /// If no VPN adapter exists (or no RasBook entry can be created), this notifies the pr
        /// on onNetworkDisabled
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void NetworkDisabled();

        /// <summary>
        /// Traffic callback
        /// </summary>
        /// <param name="info">Traffic IO</param>
        [OperationContract(IsOneWay = true)]
        void TrafficUpdate(TrafficInfo info);

        /// <summary>
        /// Network access through OpenVPN requires the well-known TAP driver
        /// </summary>
        /// <param name="args">Arguments for running the TAP driver installation file</param>
        [OperationContract(IsOneWay = true)]
        void TAPDriverInstallationRequired(TAPDriverInstallationArgs args);
    }
}
