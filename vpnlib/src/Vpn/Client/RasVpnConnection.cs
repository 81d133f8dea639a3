/*
 * Wraps a dial-up VPN tunnel from a phonebook file behind IVpnConnection and reports its state
 * through StateChanged. An instance is built in one of two ways: the public constructor rewrites
 * every phonebook entry with the given DNS servers and server, while FindActiveConnection adopts a
 * tunnel that is already connected. Connect dials asynchronously with a RasDialer, and that
 * dialer's StateChanged and DialCompleted callbacks turn failures into Disconnected events. A
 * successful dial or adoption goes through AttachConnection, which sets up the tunnel's adapter
 * and only then enables the RasConnectionWatcher. The watcher reports drops only for the handle
 * kept in connectionHandle, and the many small static helpers are casts that forward to the RAS,
 * adapter and logging types.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.ComponentModel;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Threading;

using DotRas;

using ComLib;
using Common = Calmedor.Common;
using vpnlib.VPN.RAS;
using vpnlib.Network;

namespace Vpn.Client
{
    partial class RasVpnConnection : VpnConnections.IVpnConnection, IDisposable
    {
        /// <summary>
        /// Shared logger, built once by the static constructor from two resource strings.
        /// </summary>
        static readonly object Log;
        /// <summary>
        /// Handle of the tunnel this instance owns. DialAsync sets it, and dial completion or
        /// adoption replaces it; MatchesHandle and OnWatcherDisconnected compare against it to
        /// ignore every other connection.
        /// </summary>
        object connectionHandle;
        /// <summary>
        /// Cast to RasConnectionWatcher at each use. It stays silent until AttachConnection enables
        /// its events.
        /// </summary>
        readonly object watcher;
        /// <summary>
        /// RasDialer of a dial in progress. Each path that takes it clears the field before handing
        /// a local copy to ReleaseDialer.
        /// </summary>
        object dialer;
        readonly object phoneBookPath;
        readonly VPNProtocol protocol;
        /// <summary>
        /// Entry in use, picked by protocol in Connect or found by name when adopting;
        /// AttachConnection and MatchesEntryName read its name and DNS addresses.
        /// </summary>
        object entry;
        public event Common.EventHandlerT<ConnectionStateChanged> StateChanged;

        /// <summary>
        /// Prepares each entry of the phonebook at path before any dial, then subscribes the
        /// watcher with its events still off. A null path throws before the registry or the
        /// phonebook is touched. The phonebook is disposed even if updating an entry throws.
        /// </summary>
        public RasVpnConnection(string path, VPNProtocol vpnProtocol, string server, IPAddress[] dnsServers)
        {
            watcher = new RasConnectionWatcher();
            if (path == null)
                throw new ArgumentNullException(LookupString(2312));
            phoneBookPath = path;
            protocol = vpnProtocol;
            // Registry cleanup keyed by a resource string, done before the entries are rewritten.
            RemoveMatchingSubKeys(LookupString(2332));
            Phonebook phonebook = new Phonebook(path);
            try
            {
                foreach (RASEntry rasEntry in phonebook.GetEntries())
                {
                    rasEntry.UpdateDNS(dnsServers, false);
                    SetServerName(rasEntry, server);
                }
            }
            finally
            {
                if (phonebook != null)
                    DisposeObject(phonebook);
            }
            SubscribeWatcher();
        }

        /// <summary>
        /// Adopts a connection that is already up. The entry whose name equals the connection's
        /// EntryName supplies the protocol and DNS addresses. First throws when no entry has that
        /// name, and the catch then disposes and rethrows. AttachConnection runs with notify false
        /// because nothing was dialled here.
        /// </summary>
        RasVpnConnection(string path, RasConnection connection)
        {
            // Assigned outside the try so the catch's Dispose always finds a watcher to
            // unsubscribe and dispose.
            watcher = new RasConnectionWatcher();
            try
            {
                if (path == null)
                    throw new ArgumentNullException(LookupString(2312));
                if (connection == null)
                    throw new ArgumentNullException(LookupString(2352));
                phoneBookPath = path;
                Phonebook phonebook = new Phonebook(path);
                try
                {
                    entry = System.Linq.Enumerable.First(phonebook.GetEntries(), e => e.EntryName == connection.EntryName);
                }
                finally
                {
                    if (phonebook != null)
                        DisposeObject(phonebook);
                }
                // Must come before AttachConnection. SubscribeWatcher switches events off and
                // AttachConnection switches them on, so the reverse order would leave drops
                // unreported.
                SubscribeWatcher();
                protocol = GetProtocol(entry);
                // Stored before AttachConnection enables the watcher, so the first drop report can
                // already be matched to this connection.
                connectionHandle = GetHandle(connection);
                AttachConnection(false, connection);
            }
            catch (Exception)
            {
                // A tunnel that can't be adopted leaves no watcher behind.
                Dispose();
                throw;
            }
        }

        /// <summary>
        /// Events are switched off before the handler is attached, so nothing is reported until
        /// AttachConnection turns them on.
        /// </summary>
        void SubscribeWatcher()
        {
            SetRaisingEvents(watcher, false);
            ((RasConnectionWatcher)watcher).Disconnected += new EventHandler<RasConnectionEventArgs>(OnWatcherDisconnected);
        }

        void RaiseStateChanged(ConnectionStateChanged change)
        {
            // Copied to a local so that removing a handler between the null check and the call
            // can't cause a NullReferenceException.
            Common.EventHandlerT<ConnectionStateChanged> handler = StateChanged;
            if (handler != null)
                handler.Invoke(this, new Common.EventArgs<ConnectionStateChanged>(change));
        }

        /// <summary>
        /// Logs each dial state. An error code of 0 only logs; any non-zero code raises
        /// Disconnected with the error message attached. For example, code 691 gives reason
        /// AuthFailed, while any other non-zero code gives Unknown.
        /// </summary>
        void OnDialerStateChanged(object sender, StateChangedEventArgs args)
        {
            LogDebug(Log, Concatenate(LookupString(2620), GetState(args)), new object[0]);
            if (GetErrorCode(args) == 0)
                return;
            LogWarning(Log, LookupString(2676), new object[] { GetErrorMessage(args), GetErrorCode(args) });
            ConnectionStateChanged change = new ConnectionStateChanged(ConnectionState.Disconnected);
            SetReason(
                change, GetErrorCode(args) == 691 ? DisconnectReason.AuthFailed : DisconnectReason.Unknown);
            SetMessage(
                change, GetErrorMessage(args));
            RaiseStateChanged(change);
        }

        /// <summary>
        /// Registers the tunnel's RAS device, under the entry's name, as the VPN adapter, refreshes
        /// it and copies the entry's DNS addresses onto it. The addresses are applied only if the
        /// list passes the null-or-empty check and none of them equals IPAddress.Any. Two ordinary
        /// addresses become their two strings, but a list in which one address is Any is skipped
        /// entirely rather than filtered. Connected is raised only when notify is true, and the
        /// watcher is enabled last.
        /// </summary>
        void AttachConnection(bool notify, RasConnection connection)
        {
            NetworkAdapters.NetworkAdapter adapter;
            AddAdapter(adapter = new NetworkAdapters.NetworkAdapter((string)GetDeviceName(GetDevice(connection)), (string)GetEntryName(entry)));
            RefreshAdapter(adapter);
            if (!CollectionExtensions.NullCheckExtensions.ContainsNullOrEmpty<IPAddress>(
                (ICollection<IPAddress>)GetEntryAddresses(entry)))
            {
                if (System.Linq.Enumerable.All((IEnumerable<IPAddress>)GetEntryAddresses(entry), e => !object.Equals(e, IPAddress.Any)))
                {
                    SetServers(adapter, System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select((IEnumerable<IPAddress>)GetEntryAddresses(entry), z => z.ToString())));
                }
            }
            if (notify)
            {
                RaiseStateChanged(new ConnectionStateChanged(ConnectionState.Connected));
            }
            SetRaisingEvents(watcher, true);
            LogDebug(Log, LookupString(2908), new object[0]);
        }

        /// <summary>
        /// The watcher reports drops of any RAS connection. Only the one whose handle equals
        /// connectionHandle raises Disconnected, with reason Unknown and the logged resource text
        /// as message.
        /// </summary>
        void OnWatcherDisconnected(object sender, RasConnectionEventArgs args)
        {
            if (HandlesDiffer(GetHandle(GetConnection(args)), connectionHandle))
            {
                return;
            }
            LogDebug(Log, LookupString(2964), new object[0]);
            ConnectionStateChanged change = new ConnectionStateChanged(ConnectionState.Disconnected);
            SetReason(change, DisconnectReason.Unknown);
            SetMessage(change, LookupString(2964));
            RaiseStateChanged(change);
        }

        public VPNProtocol Protocol
        {
            get { return protocol; }
        }

        /// <summary>
        /// Returns an instance for the first active connection that belongs to this phonebook and
        /// can be adopted, or null. Entry names are read first, and the phonebook is disposed
        /// before active connections are enumerated.
        /// </summary>
        public static RasVpnConnection FindActiveConnection(object path)
        {
            string[] names;
            Phonebook phonebook = new Phonebook((string)path);
            try
            {
                names = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(phonebook.GetEntries(), e => e.EntryName));
            }
            finally
            {
                if (phonebook != null)
                    DisposeObject(phonebook);
            }
            // Matching is by exact entry name. The list is built before the loop, so each
            // connection is polled and adopted one at a time.
            foreach (RasConnection connection in (from d in RasConnection.GetActiveConnections() where names.Contains(d.EntryName) select d).ToList())
            {
                RasConnectionState state = GetConnectionState(GetConnectionStatus(connection));
                // A connection in a transitional state gets one 200 ms wait and one more status
                // read. If it is still not Connected after that, it is passed over rather than
                // polled again.
                if (state != RasConnectionState.Connected && state != RasConnectionState.Disconnected)
                {
                    Sleep(200);
                }
                state = GetConnectionState(GetConnectionStatus(connection));
                if (state == RasConnectionState.Connected)
                {
                    try
                    {
                        // Any failure while adopting a connection, such as no phonebook entry with
                        // a matching name, is logged and the next active connection is tried.
                        // Null is returned when none can be adopted.
                        return new RasVpnConnection((string)path, connection);
                    }
                    catch (Exception ex)
                    {
                        LogWarning(Log, ConcatStrings("Active dial-up connection not adopted: ", GetExceptionMessage(ex)), new object[0]);
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Dials the phonebook entry of this connection's protocol through the adapter that reaches
        /// its server; Connected or Disconnected follows from OnDialCompleted.
        /// </summary>
        public void Connect(NetworkCredential credential)
        {
            Phonebook phonebook = new Phonebook((string)phoneBookPath);
            try
            {
                // Replaces any entry kept from an adoption. The phonebook is disposed even if
                // FindEntry throws.
                entry = GetEntryForProtocol(phonebook, protocol);
            }
            finally
            {
                DisposeObject(phonebook);
            }
            LogInfo(Log, "Dialling {0} as {1}", new object[] { GetEntryName(entry), GetUserName(credential) });
            // The adapter that reaches the server carries the dial and becomes the DNS adapter.
            object adapter = FindAdapterWithRetry(GetServerAddress(entry));
            SetDnsAdapter(adapter);
            RasDialer rasDialer = new RasDialer();
            SetPhoneBookPath(rasDialer, phoneBookPath);
            SetEntryName(rasDialer, GetEntryName(entry));
            SetCredentials(rasDialer, credential);
            // Binds the dial to the interface of the adapter that reaches the server; the uint
            // index is cast to the int that RasDialer expects.
            SetInterfaceIndex(rasDialer, (int)GetInterfaceIndex(adapter));
            rasDialer.StateChanged += new EventHandler<StateChangedEventArgs>(OnDialerStateChanged);
            rasDialer.DialCompleted += new EventHandler<DialCompletedEventArgs>(OnDialCompleted);
            // Stored before DialAsync so OnDialCompleted finds the dialer even when the dial
            // completes early.
            dialer = rasDialer;
            // While the dial runs, this handle is what Disconnect matches against. OnDialCompleted
            // overwrites it with the handle of the finished connection.
            connectionHandle = DialAsync(rasDialer);
        }

        /// <summary>
        /// Releases the dialer first, so no further dialer callbacks reach this instance. It then
        /// turns the result into an outcome. A connected dial goes through AttachConnection and
        /// raises Connected. Otherwise Disconnected is raised, with its reason chosen in order:
        /// AdapterNotFound when attaching fails, TimeOut, Error with the exception's message, and
        /// finally User.
        /// </summary>
        void OnDialCompleted(object sender, DialCompletedEventArgs args)
        {
            RasDialer rasDialer = (RasDialer)dialer;
            dialer = null;
            ReleaseDialer(ref rasDialer);
            ConnectionStateChanged change = new ConnectionStateChanged(ConnectionState.Disconnected);
            if (IsConnected(args))
            {
                // Found by entry name: the dial may complete before DialAsync has returned the handle.
                RasConnection connection = RasConnection.GetActiveConnections().FirstOrDefault(MatchesEntryName);
                try
                {
                    // If no active connection has the entry's name, connection is null and
                    // GetHandle's cast throws. That lands in the catch below as AdapterNotFound,
                    // which is why HangUp is guarded by the null check.
                    connectionHandle = GetHandle(connection);
                    AttachConnection(true, connection);
                    return;
                }
                catch (Exception ex)
                {
                    // The tunnel is up but its adapter can't be set up: it is hung up again.
                    LogWarning(Log, ConcatStrings("Dial-up connection not attached: ", GetExceptionMessage(ex)), new object[0]);
                    if (connection != null)
                        HangUp(connection);
                    SetReason(change, DisconnectReason.AdapterNotFound);
                    SetMessage(change, GetExceptionMessage(ex));
                }
            }
            else if (IsTimedOut(args))
                SetReason(change, DisconnectReason.TimeOut);
            else if (GetAsyncError(args) != null)
            {
                SetReason(change, DisconnectReason.Error);
                SetMessage(change, GetExceptionMessage(GetAsyncError(args)));
            }
            else
                SetReason(change, DisconnectReason.User);
            RaiseStateChanged(change);
        }

        /// <summary>
        /// Stops a dial in progress and hangs up this instance's connection.
        /// </summary>
        public void Disconnect(bool manually)
        {
            // Switched off first so the hang-up below isn't reported a second time through
            // OnWatcherDisconnected.
            SetRaisingEvents(watcher, false);
            RasDialer rasDialer = (RasDialer)dialer;
            dialer = null;
            // ReleaseDialer removes OnDialCompleted before disposing the dialer, so the only event
            // raised by this call is the one at the end.
            ReleaseDialer(ref rasDialer);
            // Only connections whose handle equals connectionHandle are hung up. Disconnected is
            // raised whether or not any matched.
            foreach (RasConnection connection in RasConnection.GetActiveConnections().Where(MatchesHandle))
                HangUp(connection);
            ConnectionStateChanged change = new ConnectionStateChanged(ConnectionState.Disconnected);
            // manually true gives reason User; false gives Unknown.
            SetReason(change, manually ? DisconnectReason.User : DisconnectReason.Unknown);
            RaiseStateChanged(change);
        }

        /// <summary>
        /// Detaches from the watcher and from any dial in progress; it calls no HangUp, so an
        /// established connection is left up. Removal through a new delegate instance works because
        /// delegates compare by target and method.
        /// </summary>
        public void Dispose()
        {
            SetRaisingEvents(watcher, false);
            ((RasConnectionWatcher)watcher).Disconnected -= new EventHandler<RasConnectionEventArgs>(OnWatcherDisconnected);
            DisposeComponent(watcher);
            RasDialer rasDialer = (RasDialer)dialer;
            dialer = null;
            ReleaseDialer(ref rasDialer);
        }

        /// <summary>
        /// Callers pass a local copy after clearing the field, so nulling the ref resets only that
        /// local. A null dialer is a no-op. Both handlers are removed before DisposeComponent, so
        /// this instance stops receiving the dialer's events.
        /// </summary>
        void ReleaseDialer(ref RasDialer rasDialer)
        {
            RasDialer current = rasDialer;
            if (current == null)
                return;
            current.DialCompleted -= new EventHandler<DialCompletedEventArgs>(OnDialCompleted);
            current.StateChanged -= new EventHandler<StateChangedEventArgs>(OnDialerStateChanged);
            DisposeComponent(current);
            rasDialer = null;
        }

        static RasVpnConnection()
        {
            // Runs before any member is used, so Log is set before the first log call.
            Log = new Common.Logger(LookupString(3068), LookupString(98));
        }

        bool MatchesEntryName(RasConnection connection)
        {
            // Plain string ==, so the match is exact and case-sensitive.
            return StringEquals(GetConnectionEntryName(connection), GetEntryName(entry));
        }

        bool MatchesHandle(RasConnection connection)
        {
            // Used by Disconnect to select only this instance's connection for HangUp.
            return HandlesEqual(GetHandle(connection), connectionHandle);
        }

        internal static string LookupString(int index)
        { return ResourceHost.ResourceStrings.GetString(index); }
        internal static void RemoveMatchingSubKeys(object value)
        { RegistryTools.RegistryHelper.RemoveMatchingSubKeys(value); }
        internal static void SetServerName(object rasEntry, object server)
        { ((RASEntry)rasEntry).UpdateServer((string)server); }
        internal static bool MoveNext(object enumerator)
        { return ((global::System.Collections.IEnumerator)enumerator).MoveNext(); }
        internal static void DisposeObject(object value)
        { ((global::System.IDisposable)value).Dispose(); }
        internal static VPNProtocol GetProtocol(object rasEntry)
        { return ((RASEntry)rasEntry).VpnProtocol; }
        internal static object GetHandle(object connection)
        { return ((RasConnection)connection).Handle; }
        internal static void SetRaisingEvents(object connectionWatcher, bool enabled)
        { ((RasConnectionWatcher)connectionWatcher).EnableRaisingEvents = enabled; }
        internal static object GetEntryForProtocol(object phonebook, VPNProtocol vpnProtocol)
        { return ((Phonebook)phonebook).FindEntry(vpnProtocol); }
        internal static object GetEntryValue(object rasEntry)
        { return ((RASEntry)rasEntry).GetEntry; }
        internal static object CloneEntry(object rasEntry)
        { return ((RasEntry)rasEntry).Clone(); }
        internal static bool RemoveEntry(object rasEntry)
        { return ((RasEntry)rasEntry).Remove(); }
        internal static object GetPhonebookEntries(object phonebook)
        { return ((Phonebook)phonebook).GetPhoneBook(); }
        internal static object GetPhoneBookEntryList(object phoneBook)
        { return ((RasPhoneBook)phoneBook).Entries; }
        internal static object Concatenate(object first, object second)
        { return string.Concat(first, second); }
        internal static object GetEntryName(object rasEntry)
        { return ((RASEntry)rasEntry).EntryName; }
        internal static object GetUserName(object credential)
        { return ((System.Net.NetworkCredential)credential).UserName; }
        internal static void LogDebug(object logger, object format, object args)
        { ((Common.Logger)logger).Debug((string)format, (object[])args); }
        internal static void HangUp(object connection)
        { ((RasConnection)connection).HangUp(); }
        internal static object GetServerAddress(object rasEntry)
        { return ((RASEntry)rasEntry).PhoneNumber; }
        internal static object FindAdapterWithRetry(object value)
        { return NetworkAdapters.NetworkAdapter.FindAdapterWithRetry(value); }
        internal static void SetDnsAdapter(object adapter)
        { AdapterList.SetDnsAdapter((NetworkAdapters.NetworkAdapter)adapter); }
        internal static void SetAllowStoredCredentials(object rasDialer, bool allow)
        { ((RasDialer)rasDialer).AllowUseStoredCredentials = allow; }
        internal static void SetPhoneBookPath(object rasDialer, object path)
        { ((RasDialer)rasDialer).PhoneBookPath = (string)path; }
        internal static void SetEntryName(object rasDialer, object name)
        { ((RasDialer)rasDialer).EntryName = (string)name; }
        internal static void SetTimeout(object rasDialer, int timeout)
        { ((RasDialer)rasDialer).Timeout = timeout; }
        internal static void SetCredentials(object rasDialer, object credentials)
        { ((RasDialer)rasDialer).Credentials = (System.Net.NetworkCredential)credentials; }
        internal static uint GetInterfaceIndex(object adapter)
        { return ((NetworkAdapters.NetworkAdapter)adapter).GetIndex(); }
        internal static void SetInterfaceIndex(object rasDialer, int index)
        { ((RasDialer)rasDialer).InterfaceIndex = index; }
        internal static object DialAsync(object rasDialer)
        { return ((RasDialer)rasDialer).DialAsync(); }
        internal static RasConnectionState GetState(object args)
        { return ((StateChangedEventArgs)args).State; }
        internal static int GetErrorCode(object args)
        { return ((StateChangedEventArgs)args).ErrorCode; }
        internal static object GetErrorMessage(object args)
        { return ((StateChangedEventArgs)args).ErrorMessage; }
        internal static void LogWarning(object logger, object format, object args)
        { ((Common.Logger)logger).Warn((string)format, (object[])args); }
        internal static void SetReason(object change, DisconnectReason reason)
        { ((ConnectionStateChanged)change).Reason = reason; }
        internal static void SetMessage(object change, object message)
        { ((ConnectionStateChanged)change).Message = (string)message; }
        internal static bool IsConnected(object args)
        { return ((DialCompletedEventArgs)args).Connected; }
        internal static bool IsTimedOut(object args)
        { return ((DialCompletedEventArgs)args).TimedOut; }
        internal static object GetAsyncError(object args)
        { return ((AsyncCompletedEventArgs)args).Error; }
        internal static object GetExceptionMessage(object exception)
        { return ((global::System.Exception)exception).Message; }
        internal static object ConcatStrings(object first, object second)
        { return string.Concat((string)first, (string)second); }
        internal static void LogInfo(object logger, object format, object args)
        { ((Common.Logger)logger).Info((string)format, (object[])args); }
        internal static void Sleep(int milliseconds)
        { System.Threading.Thread.Sleep(milliseconds); }
        internal static object GetDevice(object connection)
        { return ((RasConnection)connection).Device; }
        internal static object GetDeviceName(object device)
        { return ((RasDevice)device).Name; }
        internal static void AddAdapter(object adapter)
        { AdapterList.SetVpnAdapter((NetworkAdapters.NetworkAdapter)adapter); }
        internal static void RefreshAdapter(object adapter)
        { ((NetworkAdapters.NetworkAdapter)adapter).Refresh(); }
        internal static object GetEntryAddresses(object rasEntry)
        { return ((RASEntry)rasEntry).DnsAddresses; }
        internal static void SetServers(object adapter, object names)
        { ((NetworkAdapters.NetworkAdapter)adapter).ApplyNames((string[])names); }
        internal static object GetConnection(object args)
        { return ((RasConnectionEventArgs)args).Connection; }
        internal static bool HandlesDiffer(object first, object second)
        { return (RasHandle)first != (RasHandle)second; }
        internal static object GetConnectionEntryName(object connection)
        { return ((RasConnection)connection).EntryName; }
        internal static object GetConnectionStatus(object connection)
        { return ((RasConnection)connection).GetConnectionStatus(); }
        internal static RasConnectionState GetConnectionState(object status)
        { return ((RasConnectionStatus)status).ConnectionState; }
        internal static void DisposeComponent(object component)
        { ((global::System.ComponentModel.Component)component).Dispose(); }
        internal static bool StringEquals(object first, object second)
        { return (string)first == (string)second; }
        internal static bool HandlesEqual(object first, object second)
        { return (RasHandle)first == (RasHandle)second; }
    }
}
