using System.Net;
using System.Runtime.Serialization;

namespace ComLib
{
    /// <summary>
    /// Options for connecting
    /// </summary>
    [DataContract]
    public class ConnectOptions
    {
        /// <summary>
        /// VPN Protocol
        /// </summary>
        [DataMember]
        public VPNProtocol Protocol { get; set; }
        /// <summary>
        /// Server to connect to
        /// </summary>
        [DataMember]
        public string Server { get; set; }
        /// <summary>
        /// VPN Username
        /// </summary>
        [DataMember]
        public string Username { get; set; }
        /// <summary>
        /// VPN Password
        /// </summary>
        [DataMember]
        public string Password { get; set; }
        /// <summary>
        /// Optional array of DNS server
        /// </summary>
        [DataMember]
        public IPAddress[] DnsAddresses { get; set; }

        /// <summary>
        /// Client is required to config OpenVPN and send it to the service
        /// </summary>
        [DataMember]
        public OpenVPNConfiguration OpenVPNConfiguration { get; set; }
    }
}
