using System.Runtime.Serialization;

namespace ComLib
{
    /// <summary>
    /// Parameter to initialize the traffic monitor
    /// </summary>
    [DataContract]
    public class TrafficMonitorParams
    {
        /// <summary>
        /// Update interval in ms
        /// </summary>
        [DataMember]
        public int Interval { get; set; }
        /// <summary>
        /// Current bandwidth usage since connection establishment
        /// </summary>
        [DataMember]
        public ulong CurrentTrafficIn { get; set; }
    }
}
