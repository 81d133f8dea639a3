using System;
using System.Runtime.Serialization;

namespace ComLib
{
    /// <summary>
    /// OpenVPN protocol (TCP or UDP)
    /// </summary>
    public enum OpenVPNProto : byte
    {
        /// <summary>
        /// UDP
        /// </summary>
        UDP,
        
        /// <summary>
        /// TCP
        /// </summary>
        TCP
    }

    /// <summary>
    /// Complete OpenVPN configuration
    /// </summary>
    [DataContract]
    public class OpenVPNConfiguration
    {
        /// <summary>
        /// Determines whether a random port should be chosen. We often connect to different servers which
        /// may use different ports
        /// </summary>
        [DataMember]
        public bool ChooseRandomPort { get; set; }

        /// <summary>
        /// If not null, this port range is used to decide
        /// </summary>
        [DataMember]
        public Tuple<int, int> PortRange { get; set; }

        /// <summary>
        /// OpenVPN configuration
        /// </summary>
        [DataMember]
        public string Configuration { get; set; }

        /// <summary>
        /// UDP *or* TCP
        /// </summary>
        [DataMember]
        public OpenVPNProto Protocol { get; set; }
    }
}
