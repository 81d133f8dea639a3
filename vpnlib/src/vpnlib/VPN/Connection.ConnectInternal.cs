/*
 * Starts a tunnel. Connect picks an OpenVPN or RAS implementation from the requested protocol and
 * wraps its connect call in connectionAction. It installs the new object through the VPNConnection
 * setter so that the object's state reports reach UpdateState, then runs the action.
 * RunConnectionAction reports Connecting, runs the action synchronously, and turns any exception
 * into a Disconnected report with a reason before rethrowing it.
 */
using System;
using System.Net;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using ComLib;
using Calmedor.Common;
using vpnlib.Network;
using OpenVpnClient;
using TapDriverInstallation;
using Vpn.Client;
using VpnConnections;
using VpnNetworking;

namespace vpnlib.VPN
{
    public partial class Connection
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Connect(ConnectOptions connectOptions, string phonebookPath)
        {
            // Routes bound to the VPN adapter or any state other than Disconnected make this call do
            // nothing, so a second Connect cannot replace a live tunnel.
            if (RouteManager.IsBound())
            {
                return;
            }
            if (State != ConnectionState.Disconnected)
            {
                return;
            }
            NetworkCredential credential = new NetworkCredential(connectOptions.Username, connectOptions.Password);
            IVpnConnection newConnection;
            if (connectOptions.Protocol == VPNProtocol.OPENVPN)
            {
                OpenVpnConnection connection = new OpenVpnConnection();
                // An InstallationException is handled here and never reaches RunConnectionAction's
                // catch, so it is not rethrown to the caller.
                connectionAction = () =>
                {
                    try
                    {
                        connection.Connect(
                            connectOptions.OpenVPNConfiguration,
                            connectOptions.Server, credential,
                            connectOptions.DnsAddresses
                        );
                    }
                    catch (InstallationException ex)
                    {
                        // The installation event is raised on a pool task, so its handlers do not
                        // delay the Disconnected report that follows.
                        Task.Factory.StartNew(() =>
                        {
                            EventHandlerT<TAPDriverInstallationArgs> handler = TAPDriverInstallationRequired;
                            if (handler != null)
                            {
                                handler(this, new EventArgs<TAPDriverInstallationArgs>(ex.InstallationArgs));
                            }
                        });
                        // Unless the adapter watcher is started, this Disconnected arrives while
                        // State is Connecting, so OnDisconnected restores the registry entry.
                        ConnectionStateChanged disconnected = new ConnectionStateChanged(ConnectionState.Disconnected);
                        disconnected.Reason = DisconnectReason.Error;
                        OnStateChanged(disconnected);
                    }
                };
                newConnection = connection;
            }
            else
            {
                RasVpnConnection connection = new RasVpnConnection(
                    phonebookPath,
                    connectOptions.Protocol,
                    connectOptions.Server,
                    connectOptions.DnsAddresses
                );
                connectionAction = () => connection.Connect(credential);
                newConnection = connection;
            }
            // The setter disposes any previous tunnel and subscribes to the new one before the
            // attempt, so the attempt's first state change is not missed.
            VPNConnection = newConnection;
            RunConnectionAction();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void RunConnectionAction()
        {
            // Coming from Disconnected, this report makes UpdateState disable the registry entry
            // before the attempt begins.
            OnStateChanged(new ConnectionStateChanged(ConnectionState.Connecting));
            try
            {
                connectionAction();
            }
            catch (Exception ex)
            {
                DisconnectReason reason = DisconnectReason.Error;
                // Example: a GetAdapterForTargetException gives reason AdapterNotFound, and any
                // other exception keeps Error.
                if (ex is GetAdapterForTargetException)
                {
                    reason = DisconnectReason.AdapterNotFound;
                }
                ConnectionStateChanged disconnected = new ConnectionStateChanged(ConnectionState.Disconnected);
                disconnected.Reason = reason;
                OnStateChanged(disconnected);
                // Listeners have already seen Disconnected by the time the caller gets the
                // original exception.
                throw;
            }
        }
    }
}
