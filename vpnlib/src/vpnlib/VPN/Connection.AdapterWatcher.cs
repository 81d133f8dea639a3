/*
 * Holds the state for the nested watcher that the enclosing Connection starts when a dropped
 * connection should be reconnected: a lock object, a cancellation source, a manual-reset event and
 * a back-reference to its owner. Signal sets the event, and RunWatcher passes the current
 * cancellation token to RunInternal, which queues WatchLoop on the task pool. Dispose stops the
 * watcher before it releases the cancellation source and the event, each inside Safe.Execute.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Calmedor.Common;

namespace vpnlib.VPN
{
    public partial class Connection
    {
        private partial class AdapterWatcher : IDisposable
        {
            private CancellationTokenSource cancellationTokenSource;
            private readonly object syncRoot;
            private readonly ManualResetEventSlim readyEvent;
            private readonly Connection connection;

            [MethodImpl(MethodImplOptions.NoInlining)]
            public AdapterWatcher(Connection connection)
            {
                syncRoot = new object();
                readyEvent = new ManualResetEventSlim();
                this.connection = connection;
            }

            public bool Started { [MethodImpl(MethodImplOptions.NoInlining)] get; [MethodImpl(MethodImplOptions.NoInlining)] private set; }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public void Signal()
            {
                // UpdateState calls this when the tunnel reports Disconnected while the watcher is
                // started.
                readyEvent.Set();
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public void Dispose()
            {
                Stop();
                Safe.Execute(() => cancellationTokenSource.Dispose());
                Safe.Execute(() => readyEvent.Dispose());
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            private void RunInternal(CancellationToken cancellationToken)
            {
                // Because the token also goes to StartNew, a token cancelled before scheduling
                // keeps WatchLoop from running at all.
                Task.Factory.StartNew(() => WatchLoop(cancellationToken), cancellationToken);
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            private void RunWatcher()
            {
                RunInternal(cancellationTokenSource.Token);
            }
        }
    }
}
