using System.Net;
using System.Runtime.Serialization;

namespace ComLib
{
    /// <summary>
    /// Presents the DNS option and provide a service-like compatibility
    /// </summary>
    [DataContract]
    public class DNSOptions
    {
        /// <summary>
        /// IPAddress is a framework type, not a DataContract, so it must serialize under the
        /// configured serializer for this member to cross the wire.
        /// </summary>
        [DataMember]
        public IPAddress[] DNSServer { get; set; }
        [DataMember]
        public string DNSSuffix { get; set; }
        [DataMember]
        public bool RegisterIPWithDNS { get; set; }
        [DataMember]
        public bool UseDnsSuffixForRegistration { get; set; }
    }
}
