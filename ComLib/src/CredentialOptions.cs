using System.Runtime.Serialization;

namespace ComLib
{
    /// <summary>
    /// Defines some types of pre-shared keys
    /// </summary>
    public enum PreSharedKeyType
    {
        /// <summary>
        /// No Pre-Shared Key used, this data should be supplied when dial
        /// </summary>
        None,
        /// <summary>
        /// Pre-Shared Key for Client (typically used in VPN C2S VPN connection, and used only in Windows Server)
        /// </summary>
        Client,
        /// <summary>
        /// Pre-Shared Key for Server (typically used in VPN S2S VPN connection)
        /// </summary>
        Server,
        /// <summary>
        /// Pre-Shared Key for Demand Dial (not used in VPN, typically used in Demand-Dial Routing)
        /// </summary>
        DDM
    }

    /// <summary>
    /// Presents the authentication options of an entry
    /// </summary>
    [DataContract]
    public class CredentialOptions
    {
        /// <summary>
        /// CredentialOptions constructor
        /// </summary>
        public CredentialOptions()
        {
            // This assignment only restates the default, since None is the first enum member and
            // an unset field already holds it. It also documents that a fresh instance carries no
            // pre-shared key until a type is chosen.
            PreSharedKeyType = PreSharedKeyType.None;
        }
        /// <summary>
        /// The type of the pre-shared key, default value is PreSharedKeyType.None, which means nothing is set.
        /// </summary>
        [DataMember]
        public PreSharedKeyType PreSharedKeyType { get; set; }
        /// <summary>
        /// The key text is meaningful only together with PreSharedKeyType. While the type is None,
        /// the comment above says the key is to be supplied when dialing instead.
        /// </summary>
        [DataMember]
        public string PreSharedKey { get; set; }
        /// <summary>
        /// These flags are independent booleans, so any combination of required authentication
        /// methods can be requested at once.
        /// </summary>
        [DataMember]
        public bool RequireMSEncryptedPasswd { get; set; }
        [DataMember]
        public bool RequireChap { get; set; }
        [DataMember]
        public bool RequireMSChap { get; set; }
        [DataMember]
        public bool RequireMSChap2 { get; set; }
    }
}
