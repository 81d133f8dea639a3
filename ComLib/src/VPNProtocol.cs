namespace ComLib
{
    /// <summary>
    /// Supported VPN protocols
    /// </summary>
    public enum VPNProtocol
    {
        /// <summary>
        /// IKEv2
        /// </summary>
        [VPNProtocol("IKEv2", 100)]
        IKEV2,

        /// <summary>
        /// PPTP
        /// </summary>
        [VPNProtocol("PPTP", 0)]
        PPTP,

        /// <summary>
        /// L2TP/IPsec
        /// </summary>
        [VPNProtocol("L2TP/IPsec", 90)]
        L2TP,

        /// <summary>
        /// SecureSocketTunnelProtocol
        /// </summary>
        [VPNProtocol("SSTP", 1)]
        SSTP,

        /// <summary>
        /// OpenVPN
        /// </summary>
        [VPNProtocol("OpenVPN", 50)]
        OPENVPN
    }

    /// <summary>
    /// Wraps a VPN protocol and additional options
    /// </summary>
    public class VPNProtocolAttribute : System.ComponentModel.DescriptionAttribute
    {
        /// <summary>
        /// Creates a new instance of the VPNProtocol class.
        /// </summary>
        /// <param name="description">The description of the VPN Protocol</param>
        /// <param name="weight">The weight of the VPN Protocol. Higher weight means high probability of connection establishment</param>
        public VPNProtocolAttribute(string description, int weight) : base(description)
        {
            // Weight orders the protocols, with the higher weight first. With the values on the
            // enum, a descending sort gives IKEv2 (100), L2TP/IPsec (90), OpenVPN (50), SSTP (1),
            // PPTP (0). A new protocol needs its own weight to take a place in that order.
            Weight = weight;
        }

        /// <summary>
        /// The weight of the VPN Protocol. Higher weight means high probability of connection establishment
        /// </summary>
        public int Weight { get; private set; }
    }
}
