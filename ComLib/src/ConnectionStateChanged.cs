using System.Runtime.Serialization;

namespace ComLib
{
    /// <summary>
    /// Describes a state change including state and reason
    /// </summary>
    [DataContract]
    public class ConnectionStateChanged
    {
        /// <summary>
        /// Construct a new ConnectionStateChanged object given the state
        /// </summary>
        /// <param name="state"></param>
        public ConnectionStateChanged(ConnectionState state)
        {
            // Only NewState is set here, so Reason starts as DisconnectReason.User (value 0),
            // Message as null and ExternAdapterWatcherRunning as false. The data contract
            // serializer does not run this constructor, so a received object keeps the sender's
            // values.
            NewState = state;
        }

        /// <summary>
        /// New ConnectionState
        /// </summary>
        [DataMember]
        public ConnectionState NewState { get; set; }
        /// <summary>
        /// If the state is DISCONNECTED, a reason of why the disconnect has occurred
        /// </summary>
        [DataMember]
        public DisconnectReason Reason { get; set; }
        /// <summary>
        /// Additional client message
        /// </summary>
        [DataMember]
        public string Message { get; set; }

        /// <summary>
        /// Determines whether the watcher is restarted. Windows often fails on restart so the client
        /// should restart the watcher
        /// </summary>
        [DataMember]
        public bool ExternAdapterWatcherRunning { get; set; }
    }
}
