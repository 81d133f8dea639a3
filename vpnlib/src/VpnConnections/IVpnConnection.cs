using Calmedor.Common;
using ComLib;

namespace VpnConnections
{
    /// <summary>
    /// One VPN tunnel (OpenVPN or dial-up) as Connection drives it; Connection disposes it when it is replaced.
    /// </summary>
    internal interface IVpnConnection
    {
        event EventHandlerT<ConnectionStateChanged> StateChanged;

        VPNProtocol Protocol { get; }

        void Disconnect(bool manually);
    }
}
