// Stand-in for the DotRas dial-up library's dialling side (the library is not served): a plain in-process
// stand-in for Windows' dial-up service. Dialling an entry of a phone book file makes an active connection
// in this process; hanging it up ends it and tells the connection watchers. Members vpnlib uses only.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace DotRas
{
    public enum RasConnectionState { Connected, Disconnected }

    public sealed class RasHandle
    {
        static int lastId;
        readonly int id = Interlocked.Increment(ref lastId);

        public static bool operator ==(RasHandle first, RasHandle second)
        {
            return ReferenceEquals(first, null) ? ReferenceEquals(second, null) : first.Equals(second);
        }

        public static bool operator !=(RasHandle first, RasHandle second)
        {
            return !(first == second);
        }

        public override bool Equals(object obj)
        {
            var other = obj as RasHandle;
            return !ReferenceEquals(other, null) && other.id == id;
        }

        public override int GetHashCode()
        {
            return id;
        }
    }

    public sealed class RasConnectionStatus
    {
        public RasConnectionState ConnectionState { get; internal set; }
    }

    public sealed class RasConnection
    {
        static readonly List<RasConnection> active = new List<RasConnection>();

        internal static event EventHandler<RasConnectionEventArgs> HungUp;

        internal RasConnection(string entryName, RasDevice device)
        {
            EntryName = entryName;
            Device = device;
            Handle = new RasHandle();
        }

        public RasHandle Handle { get; private set; }

        public string EntryName { get; private set; }

        public RasDevice Device { get; private set; }

        public static ReadOnlyCollection<RasConnection> GetActiveConnections()
        {
            lock (active)
                return active.ToList().AsReadOnly();
        }

        internal static void Add(RasConnection connection)
        {
            lock (active)
                active.Add(connection);
        }

        public RasConnectionStatus GetConnectionStatus()
        {
            lock (active)
                return new RasConnectionStatus { ConnectionState = active.Contains(this) ? RasConnectionState.Connected : RasConnectionState.Disconnected };
        }

        public void HangUp()
        {
            bool removed;
            lock (active)
                removed = active.Remove(this);
            var handler = HungUp;
            if (removed && handler != null)
                handler(null, new RasConnectionEventArgs(this));
        }
    }

    public class RasConnectionEventArgs : EventArgs
    {
        public RasConnectionEventArgs(RasConnection connection)
        {
            Connection = connection;
        }

        public RasConnection Connection { get; private set; }
    }

    public sealed class RasConnectionWatcher : Component
    {
        public RasConnectionWatcher()
        {
            // This watcher hears only HangUp calls made in this process. The DotRas watcher is
            // told by Windows about connections ending anywhere.
            RasConnection.HungUp += OnHungUp;
        }

        public event EventHandler<RasConnectionEventArgs> Disconnected;

        public bool EnableRaisingEvents { get; set; }

        void OnHungUp(object sender, RasConnectionEventArgs e)
        {
            var handler = Disconnected;
            if (EnableRaisingEvents && handler != null)
                handler(this, e);
        }

        protected override void Dispose(bool disposing)
        {
            RasConnection.HungUp -= OnHungUp;
            base.Dispose(disposing);
        }
    }

    public class StateChangedEventArgs : EventArgs
    {
        public StateChangedEventArgs(RasConnectionState state, int errorCode, string errorMessage)
        {
            State = state;
            ErrorCode = errorCode;
            ErrorMessage = errorMessage;
        }

        public RasConnectionState State { get; private set; }

        public int ErrorCode { get; private set; }

        public string ErrorMessage { get; private set; }
    }

    public class DialCompletedEventArgs : AsyncCompletedEventArgs
    {
        public DialCompletedEventArgs(Exception error, bool cancelled, bool timedOut, bool connected)
            : base(error, cancelled, null)
        {
            TimedOut = timedOut;
            Connected = connected;
        }

        public bool TimedOut { get; private set; }

        public bool Connected { get; private set; }
    }

    public sealed class RasDialer : Component
    {
        public event EventHandler<StateChangedEventArgs> StateChanged;

        public event EventHandler<DialCompletedEventArgs> DialCompleted;

        public string PhoneBookPath { get; set; }

        public string EntryName { get; set; }

        public int Timeout { get; set; }

        public NetworkCredential Credentials { get; set; }

        public bool AllowUseStoredCredentials { get; set; }

        public int InterfaceIndex { get; set; }

        /// <summary>
        /// Starts dialling the entry of the phone book file and returns the new connection's handle; the
        /// connection becomes active, then StateChanged and DialCompleted are raised on another thread, unless
        /// the dialer is disposed first.
        /// </summary>
        public RasHandle DialAsync()
        {
            var phoneBook = new RasPhoneBook();
            RasEntry entry;
            try
            {
                phoneBook.Open(PhoneBookPath);
                entry = phoneBook.Entries.FirstOrDefault(e => string.Equals(e.Name, EntryName, StringComparison.OrdinalIgnoreCase));
            }
            finally
            {
                phoneBook.Dispose();
            }
            if (entry == null)
                throw new ArgumentException("The phone book holds no entry named " + EntryName + ".");
            var connection = new RasConnection(entry.Name, entry.Device);
            // DotRas dials through the Windows dial-up service. This stub makes the connection
            // with no network traffic, ignores Credentials, Timeout and InterfaceIndex, and
            // reports only the Connected state.
            Task.Run(() =>
            {
                // Disposing the dialer first cancels the dial.
                if (disposed)
                    return;
                RasConnection.Add(connection);
                var stateChanged = StateChanged;
                if (stateChanged != null)
                    stateChanged(this, new StateChangedEventArgs(RasConnectionState.Connected, 0, null));
                var dialCompleted = DialCompleted;
                if (dialCompleted != null)
                    dialCompleted(this, new DialCompletedEventArgs(null, false, false, true));
            });
            return connection.Handle;
        }

        volatile bool disposed;

        protected override void Dispose(bool disposing)
        {
            disposed = true;
            base.Dispose(disposing);
        }
    }
}
