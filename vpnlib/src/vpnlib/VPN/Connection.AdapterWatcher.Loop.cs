using System;
using System.Runtime.CompilerServices;
using System.Threading;
using Calmedor.Common;

namespace vpnlib.VPN
{
    public partial class Connection
    {
        private partial class AdapterWatcher
        {
            /// <summary>
            /// The pause before each attempt.
            /// </summary>
            private const int RetryDelay = 3000;

            /// <summary>
            /// Starts the reconnect loop once; a second Start while it runs does nothing.
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public void Start()
            {
                lock (syncRoot)
                {
                    if (Started)
                    {
                        return;
                    }
                    Safe.Execute(() => cancellationTokenSource.Dispose());
                    cancellationTokenSource = new CancellationTokenSource();
                    readyEvent.Reset();
                    Started = true;
                    RunWatcher();
                }
            }

            /// <summary>
            /// Ends the loop: called on Connected, on Disconnect and on Dispose.
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public void Stop()
            {
                lock (syncRoot)
                {
                    Started = false;
                    cancellationTokenSource.CancelSafe();
                }
            }

            /// <summary>
            /// After a pause, runs the stored connection action again, until an attempt connects
            /// (OnConnected stops the loop). A failed attempt, thrown or reported as a drop
            /// through Signal, is followed by the next one. The pause also lets the drop that
            /// started the loop be reported before the first attempt's Connecting.
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            private void WatchLoop(CancellationToken cancellationToken)
            {
                while (!cancellationToken.WaitHandle.WaitOne(RetryDelay))
                {
                    readyEvent.Reset();
                    try
                    {
                        connection.RunConnectionAction();
                    }
                    catch (Exception ex)
                    {
                        Log.Warn("Reconnect attempt failed: " + ex.Message);
                    }
                    try
                    {
                        readyEvent.Wait(cancellationToken);
                    }
                    catch (OperationCanceledException)
                    {
                        return;
                    }
                }
            }
        }
    }
}
