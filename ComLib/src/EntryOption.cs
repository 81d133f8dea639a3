using System.Runtime.Serialization;

namespace ComLib
{
    /// <summary>
    /// Presents a collection of entry options that ComLib provides for you to configure your entry
    /// </summary>
    [DataContract]
    public class EntryOption
    {
        /// <summary>
        /// EntryOption constructor
        /// </summary>
        public EntryOption()
        {
            // UseRemoteDefaultGateway is the only option given a non-default value here, so a new
            // entry sends all traffic through the remote network unless the caller turns this off.
            // Other members keep their type defaults: null references, zero redial count and
            // pause, and the first VPNProtocol value.
            UseRemoteDefaultGateway = true;
        }
        /// <summary>
        /// Gets or sets dial entry authentication information
        /// </summary>
        [DataMember]
        public CredentialOptions LoginCredentials { get; set; }
        /// <summary>
        /// Gets or sets the option to use the gateway that configured on the remote network.
        /// </summary>
        [DataMember]
        public bool UseRemoteDefaultGateway { get; set; }
        /// <summary>
        /// Gets or sets count of redial a dial-up connection
        /// </summary>
        [DataMember]
        public int RedialCount { get; set; }
        /// <summary>
        /// Gets or sets the idle time before a new redial attempt
        /// </summary>
        [DataMember]
        public int RedialPause { get; set; }
        /// <summary>
        /// Gets or sets the DNS options of this entry
        /// </summary>
        [DataMember]
        public DNSOptions DNS { get; set; }
        /// <summary>
        /// Gets or sets the server address
        /// </summary>
        [DataMember]
        public string Server { get; set; }
        /// <summary>
        /// Gets or sets the protocol type, must be {PPTP, L2TP, SerialLine}
        /// </summary>
        [DataMember]
        public VPNProtocol Protocol { get; set; }
    }
}
