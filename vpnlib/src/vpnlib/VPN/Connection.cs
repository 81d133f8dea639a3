/*
 * Keeps one VPN tunnel object and merges its state reports with the ones this class raises itself
 * into a single State value and StateChanged stream. Every report passes through UpdateState.
 * UpdateState drops repeats, turns Disconnected into Connecting while the adapter watcher is
 * started, and otherwise runs OnConnected or OnDisconnected. Those two set up or tear down routes,
 * DNS leak avoidance, the traffic monitor, a PPTP network-change watcher and a registry entry. The
 * VPNConnection and TrafficMonitor setters own what they hold and dispose the old object when it
 * is replaced.
 */
using System;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using ComLib;
using Calmedor.Common;
using vpnlib.Network;
using CollectionExtensions;
using NetworkAdapters;
using NetworkWatching;
using RegistryTools;
using TrafficMonitoring;
using Vpn.Client;
using VpnConnections;
using VpnNetworking;

namespace vpnlib.VPN
{
    public partial class Connection : IDisposable
    {
        private static readonly Logger Log = new Logger("VPN", "Connection");
        private IVpnConnection vpnConnection;
        private TrafficMonitor networkMonitor;
        /// <summary>
        /// Connect sets this to the attempt for the chosen protocol, and RunConnectionAction
        /// invokes it.
        /// </summary>
        private Action connectionAction;
        private NetworkChangeWatcher networkWatcher;
        /// <summary>
        /// The first network-change event after a connect sets this, so later events in the same
        /// session do nothing; OnConnected clears it again.
        /// </summary>
        private volatile bool _networkChangeHandled;
        private readonly AdapterWatcher _adapterWatcher;

        public ConnectionState State { get; private set; }
        /// <summary>
        /// This value is copied into every StateChanged argument. OnConnected sets it once the PPTP
        /// network-change watcher starts, and StopNetworkWatcher clears it.
        /// </summary>
        public bool ExternAdapterWatcherRunning { get; set; }

        public event EventHandlerT<ConnectionStateChanged> StateChanged;
        public event EventHandler NetworkBlocked;
        public event EventHandlerT<TrafficInfo> TrafficUpdated;
        public event EventHandlerT<TAPDriverInstallationArgs> TAPDriverInstallationRequired;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Connection()
        {
            State = ConnectionState.Disconnected;
            _adapterWatcher = new AdapterWatcher(this);
        }

        /// <summary>
        /// A different value unsubscribes and disposes the old tunnel. Assigning the current object
        /// again does nothing, so that object is not disposed.
        /// </summary>
        private IVpnConnection VPNConnection
        {
            get { return vpnConnection; }
            set
            {
                if (value == vpnConnection) return;
                if (vpnConnection != null)
                {
                    vpnConnection.StateChanged -= VpnConnectionOnRemoteConnectionStateChanged;
                    ((IDisposable)vpnConnection).Dispose();
                }
                vpnConnection = value;
                if (vpnConnection != null)
                {
                    vpnConnection.StateChanged += VpnConnectionOnRemoteConnectionStateChanged;
                }
            }
        }

        /// <summary>
        /// Replacing the monitor, null included, detaches the handler, then stops and disposes the
        /// old one. The caller must subscribe the new one, as OnConnected does.
        /// </summary>
        private TrafficMonitor TrafficMonitor
        {
            get { return networkMonitor; }
            set
            {
                if (networkMonitor == value) return;
                if (networkMonitor != null)
                {
                    networkMonitor.RemoveTrafficUpdated(MonitorOnTrafficUpdate);
                    networkMonitor.Stop();
                    networkMonitor.Dispose();
                }
                networkMonitor = value;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnStateChanged(ConnectionStateChanged e)
        {
            // Reports this class raises itself take the same path as the tunnel's own reports,
            // with wasUpdatedExternally false.
            VpnConnectionOnRemoteConnectionStateChanged(this, new EventArgs<ConnectionStateChanged>(e));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void VpnConnectionOnRemoteConnectionStateChanged(object sender, EventArgs<ConnectionStateChanged> e)
        {
            UpdateState(e.Arg, false);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void UpdateState(ConnectionStateChanged e, bool wasUpdatedExternally)
        {
            // A repeated state has no side effects and raises no event; for example, Connected
            // reported twice runs OnConnected only once.
            if (State == e.NewState)
            {
                return;
            }
            // While the watcher is started after a drop, listeners see Connecting instead of
            // Disconnected, and OnDisconnected does not run a second time. The repeat check above
            // compared against Disconnected, so this path can raise Connecting even when State is
            // already Connecting.
            if (e.NewState == ConnectionState.Disconnected && _adapterWatcher.Started)
            {
                e.NewState = ConnectionState.Connecting;
                _adapterWatcher.Signal();
            }
            else
            {
                switch (e.NewState)
                {
                    case ConnectionState.Disconnected:
                        OnDisconnected();
                        break;
                    case ConnectionState.Connecting:
                        Log.Info("Connecting...");
                        // The registry entry is disabled only when Connecting comes straight from
                        // Disconnected.
                        if (State == ConnectionState.Disconnected)
                        {
                            SetRegistryEntry(false);
                        }
                        break;
                    case ConnectionState.Connected:
                        OnConnected(wasUpdatedExternally);
                        break;
                    case ConnectionState.Invalid:
                        Log.Info("Connection state is invalid.");
                        break;
                }
            }
            // State changes before the event is raised, so handlers that read State see the new
            // value.
            e.ExternAdapterWatcherRunning = ExternAdapterWatcherRunning;
            State = e.NewState;
            EventHandlerT<ConnectionStateChanged> handler = StateChanged;
            if (handler != null)
            {
                handler(this, new EventArgs<ConnectionStateChanged>(e));
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SetRegistryEntry(bool enable)
        {
            // Registry failures are logged and swallowed, so state handling carries on.
            try
            {
                RegistryHelper.ApplyRegistryEntry(enable);
            }
            catch (Exception ex)
            {
                Log.Warn("Unable to apply registry entry: " + ex.Message);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void StopNetworkWatcher(NetworkChangeWatcher watcher)
        {
            if (watcher == null)
            {
                return;
            }
            ExternAdapterWatcherRunning = false;
            watcher.RemoveNetworkChanged(NetworkWatcherOnNetworkChanged);
            watcher.Stop();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnDisconnected()
        {
            bool reconnect = false;
            bool networkBlocked = false;
            // The watcher is stopped on every disconnect, but the field keeps the stopped object.
            StopNetworkWatcher(networkWatcher);
            switch (State)
            {
                // A failed or closed attempt restores the registry entry that was disabled when
                // Connecting began.
                case ConnectionState.Disconnecting:
                case ConnectionState.Connecting:
                    SetRegistryEntry(true);
                    break;
                case ConnectionState.Connected:
                    // With BindVPN, a drop binds routes to interface 0 and no reconnect happens,
                    // even when ReconnectIfConnectionDrops is also set.
                    if (Configuration.BindVPN)
                    {
                        Log.Info("Connection dropped, blocking network traffic.");
                        RouteManager.BindToInterface(0u);
                        networkBlocked = true;
                    }
                    else if (Configuration.ReconnectIfConnectionDrops)
                    {
                        Log.Warn("Connection dropped, reconnecting.");
                        reconnect = true;
                    }
                    break;
                case ConnectionState.Invalid:
                    Log.Info("Disconnected from invalid state.");
                    break;
            }
            // When traffic was just blocked, the routes are kept, so the binding made above stays
            // in place.
            if (!networkBlocked && RouteManager.HasRoutes())
            {
                RouteManager.ClearRoutes();
            }
            // The IPv6 restore runs on a pool task, so the rest of the teardown does not wait for
            // it.
            Task.Factory.StartNew(IPv6Tunneling.Restore);

            // deinitialize DNS leak avoidance
            if (IsDnsLeakAvoidanceRequired)
            {
                // The check above reads VPNConnection.Protocol, so this step must run before the
                // tunnel is released further down.
                AdapterList.StopDNSLeakAvoidense();
            }
            AdapterList.SetDnsAdapter(null);
            AdapterList.SetVpnAdapter(null);
            TrafficMonitor = null;
            // On reconnect the tunnel object is kept and the adapter watcher is started, so later
            // Disconnected reports from the tunnel become Connecting. Otherwise the tunnel is
            // released and disposed.
            if (reconnect)
            {
                _adapterWatcher.Start();
            }
            else
            {
                VPNConnection = null;
            }
            // NetworkBlocked is raised before UpdateState sets State to Disconnected and raises
            // StateChanged.
            if (networkBlocked)
            {
                EventHandler handler = NetworkBlocked;
                if (handler != null)
                {
                    handler(this, EventArgs.Empty);
                }
            }
        }

        private bool IsDnsLeakAvoidanceRequired
        {
            // Requires VPNConnection to be set. Example: PPTP always needs leak avoidance, while
            // OpenVPN needs it only before Windows Vista.
            get { return VPNConnection.Protocol != VPNProtocol.OPENVPN || !OSVersionHelper.IsWindowsVistaOrGreater; }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnConnected(bool wasUpdatedExternally)
        {
            // Reaching Connected ends any reconnect watch and re-arms the network-change check for
            // this session.
            _adapterWatcher.Stop();
            _networkChangeHandled = false;
            Task.Factory.StartNew(IPv6Tunneling.LoadDefaultConfig);
            if (!OSVersionHelper.IsWindowsVistaOrGreater)
            {
                RegistryHelper.MoveEntryToFront();
            }

            // Only PPTP watches the DNS adapter, and a change there disconnects the tunnel through
            // NetworkWatcherOnNetworkChanged.
            if (VPNConnection.Protocol == VPNProtocol.PPTP)
            {
                NetworkAdapter dnsAdapter = AdapterList.GetDnsAdapter();
                if (dnsAdapter != null)
                {
                    NetworkChangeWatcher watcher = new NetworkChangeWatcher(dnsAdapter);
                    watcher.AddNetworkChanged(NetworkWatcherOnNetworkChanged);
                    // If Start throws, the error is logged and ExternAdapterWatcherRunning stays
                    // false. The watcher is still stored, so StopNetworkWatcher later detaches its
                    // handler.
                    try
                    {
                        watcher.Start();
                        ExternAdapterWatcherRunning = true;
                    }
                    catch (Exception ex)
                    {
                        Log.Exception(ex, "ERROR: ListenerWatcher.RunSniffer():", false);
                    }
                    networkWatcher = watcher;
                }
            }

            NetworkAdapter adapter = AdapterList.GetVpnAdapter();
            // The configured value is applied through SetMetric on the VPN adapter.
            if (Configuration.VPNAdapaterMTU.HasValue)
            {
                adapter.SetMetric(Configuration.VPNAdapaterMTU.Value);
            }
            if (IsDnsLeakAvoidanceRequired)
            {
                AdapterList.StartDNSLeakAvoidense();
            }

            TrafficMonitorParams trafficMonitorParams = Configuration.TrafficMonitorParams;
            if (trafficMonitorParams != null)
            {
                // Without TrafficMonitorParams no monitor exists, and TrafficUpdated is never
                // raised.
                TrafficMonitor = TrafficMonitor.Create(adapter, trafficMonitorParams);
                TrafficMonitor.AddTrafficUpdated(MonitorOnTrafficUpdate);
            }

            // A connection adopted by CheckforExistingRASConnection never went through Connecting
            // here, so the registry entry was not disabled and needs no delayed restore.
            if (!wasUpdatedExternally)
            {
                Task.Factory.StartNew(RestoreRegistryEntryDelayed);
            }
            NetworkHelper.FlushARPCache();

            // Routes are bound only for non-OpenVPN connections that this class started itself.
            // Adopted connections and OpenVPN stay unbound.
            if (Configuration.BindVPN && Configuration.LimitConnectionToVpn && !wasUpdatedExternally &&
                VPNConnection.Protocol != VPNProtocol.OPENVPN)
            {
                Log.Debug("Binding routes to the VPN adapter.");
                RouteManager.BindToInterface(adapter.GetIndex());
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void NetworkWatcherOnNetworkChanged(object sender, EventArgs e)
        {
            if (_networkChangeHandled)
            {
                return;
            }
            _networkChangeHandled = true;
            // The property is read once into a local, and that same reference is both null-checked
            // and used.
            IVpnConnection connection = VPNConnection;
            if (connection != null)
            {
                Log.Debug("Network changed, disconnecting.");
                connection.Disconnect(true);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void MonitorOnTrafficUpdate(object sender, EventArgs<TrafficInfo> e)
        {
            EventHandlerT<TrafficInfo> handler = TrafficUpdated;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Disconnect(bool manually)
        {
            // The watcher is stopped first, so the Disconnected that follows is not turned into
            // Connecting by UpdateState.
            _adapterWatcher.Stop();
            // With no tunnel object, State is set directly and StateChanged is not raised. Invalid
            // and Disconnected are left untouched. Disconnecting keeps the tunnel's Disconnected
            // from being taken for a drop.
            if (State != ConnectionState.Invalid && State != ConnectionState.Disconnected)
            {
                IVpnConnection vpnConnection = VPNConnection;
                if (vpnConnection != null)
                {
                    OnStateChanged(new ConnectionStateChanged(ConnectionState.Disconnecting));
                    vpnConnection.Disconnect(manually);
                }
                else
                {
                    State = ConnectionState.Disconnected;
                }
            }
            // The traffic monitor is released on every call, even when State was already
            // Disconnected or Invalid.
            TrafficMonitor = null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateDNS(IPAddress[] dnsAddresses)
        {
            NetworkAdapter adapter = AdapterList.GetVpnAdapter();
            if (adapter == null)
            {
                return;
            }
            // Validation runs before any change. When ContainsNullOrEmpty is true for the array,
            // the adapter's saved names are applied; otherwise each address's string form is, so
            // two addresses give two names.
            NetworkHelper.ValidateNoLocalAddresses(dnsAddresses);
            adapter.ApplyNames(!NullCheckExtensions.ContainsNullOrEmpty(dnsAddresses) ?
                  (from address in dnsAddresses
                   select address.ToString()).ToArray<string>()
                  : adapter.GetSavedNames());
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CheckforExistingRASConnection(string phonebookPath)
        {
            RasVpnConnection rasConnection;
            // Any tunnel object already held counts as an existing connection, and RAS is not
            // queried.
            if (VPNConnection != null)
            {
                return true;
            }
            rasConnection = RasVpnConnection.FindActiveConnection(phonebookPath);
            if (rasConnection != null)
            {
                // The found connection is adopted, and its Connected report is raised on a pool
                // task with wasUpdatedExternally true. OnConnected then skips both the delayed
                // registry restore and the route binding.
                VPNConnection = rasConnection;
                Task.Factory.StartNew(OnExistingConnectionFound);
                Log.Info("There is existing connection to {0}.", rasConnection.Protocol);
                return true;
            }
            return false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Dispose()
        {
            Dispose(true);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void Dispose(bool disposing)
        {
            // The monitor, the tunnel and the network watcher are released before the adapter
            // watcher, and disposing the adapter watcher stops it.
            if (disposing)
            {
                TrafficMonitor = null;
                VPNConnection = null;
                StopNetworkWatcher(networkWatcher);
                _adapterWatcher.Dispose();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void RestoreRegistryEntryDelayed()
        {
            // Waits ten seconds, then restores the entry unless State is Connecting at that
            // moment.
            System.Threading.Thread.Sleep(10000);
            if (State != ConnectionState.Connecting)
            {
                SetRegistryEntry(true);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnExistingConnectionFound()
        {
            UpdateState(new ConnectionStateChanged(ConnectionState.Connected), true);
        }
    }
}
