using System.Runtime.Serialization;

namespace ComLib
{
    /// <summary>
    /// Argument which are passed to the TAPDriverInstallationRequired callback
    /// </summary>
    [DataContract]
    public class TAPDriverInstallationArgs
    {
        /// <summary>
        /// File to install
        /// </summary>
        [DataMember]
        public string Filename { get; set; }
        /// <summary>
        /// Arguments to pass
        /// </summary>
        [DataMember]
        public string Args { get; set; }
    }
}
