using System.Runtime.Serialization;

namespace ComLib
{
    /// <summary>
    /// Provides information about current bandwidth usage
    /// </summary>
    [DataContract]
    public class TrafficInfo
    {
        /// <summary>
        /// Current traffic (bytes received) since last connection establishment
        /// </summary>
        [DataMember]
        public ulong CurrentTrafficIn { get; set; }
        /// <summary>
        /// Current traffic (bytes sent) since last connection establishment
        /// </summary>
        [DataMember]
        public ulong CurrentTrafficOut { get; set; }
        /// <summary>
        /// Delta of received bytes since last update
        /// </summary>
        [DataMember]
        public ulong AddedTrafficSinceLastUpdateIn { get; set; }
        /// <summary>
        /// Delta of sent bytes since last update
        /// </summary>
        [DataMember]
        public ulong AddedTrafficSinceLastUpdateOut { get; set; }
    }
}
