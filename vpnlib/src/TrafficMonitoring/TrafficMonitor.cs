/*
 * Samples an adapter's received and sent byte counters on a background task and reports the
 * traffic since the previous sample, plus a running total. Create checks and casts its arguments,
 * builds the monitor and starts MonitorTraffic with the shared cancellation token. Stop or Dispose
 * cancels that token to end the loop. On each tick the loop waits the configured interval, reads a
 * sample through TryReadSample, which keeps retrying until a read succeeds or cancellation is
 * requested, and raises trafficUpdated with the computed TrafficInfo. Handlers are added and
 * removed without locks and are invoked on the background thread.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using ComLib;
using NetworkAdapters;
using Calmedor.Common;

namespace TrafficMonitoring
{
    internal class TrafficMonitor : IDisposable
    {
        /// <summary>
        /// Milliseconds to wait between samples, passed to WaitOne.
        /// </summary>
        private readonly int interval;

        private readonly Logger logger;

        private readonly AdapterInfoBase adapter;

        /// <summary>
        /// Holds the starting totals; CurrentTrafficIn comes from the parameters, so reported
        /// totals continue from that value.
        /// </summary>
        private readonly TrafficInfo trafficInfo;

        /// <summary>
        /// Shared by Stop, TryReadSample and the loop started in Create; cancelling it ends
        /// sampling.
        /// </summary>
        private readonly CancellationTokenSource cancellationTokenSource;

        private EventHandlerT<TrafficInfo> trafficUpdated;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private TrafficMonitor(AdapterInfoBase driver, TrafficMonitorParams parameters)
        {
            logger = new Logger("TrafficMonitor", "");
            cancellationTokenSource = new CancellationTokenSource();
            adapter = driver;
            trafficInfo = new TrafficInfo { CurrentTrafficIn = parameters.CurrentTrafficIn };
            interval = parameters.Interval;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddTrafficUpdated(EventHandlerT<TrafficInfo> handler)
        {
            // Lock-free update: Combine builds a new delegate from the snapshot, and
            // CompareExchange stores it only if no other thread replaced the field in the
            // meantime; otherwise the loop retries with the newer value.
            var current = trafficUpdated;
            EventHandlerT<TrafficInfo> original;
            do
            {
                original = current;
                EventHandlerT<TrafficInfo> updated = (EventHandlerT<TrafficInfo>)Delegate.Combine(original, handler);
                current = Interlocked.CompareExchange(ref trafficUpdated, updated, original);
            } while ((object)current != original);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RemoveTrafficUpdated(EventHandlerT<TrafficInfo> handler)
        {
            // Same retry pattern as AddTrafficUpdated, using Delegate.Remove; removing a handler
            // that was never added leaves the list unchanged.
            var current = trafficUpdated;
            EventHandlerT<TrafficInfo> original;
            do
            {
                original = current;
                EventHandlerT<TrafficInfo> updated = (EventHandlerT<TrafficInfo>)Delegate.Remove(original, handler);
                current = Interlocked.CompareExchange(ref trafficUpdated, updated, original);
            } while ((object)current != original);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static TrafficMonitor Create(object driver, object parameters)
        {
            if (driver == null)
            {
                throw new ArgumentNullException("driver");
            }

            if (parameters == null)
            {
                throw new ArgumentNullException("parameters");
            }

            // Arguments of the wrong type throw InvalidCastException here.
            var monitor = new TrafficMonitor((AdapterInfoBase)driver, (TrafficMonitorParams)parameters);
            monitor.logger.Debug("Traffic monitor created");
            // The continuation only logs a faulted task; the monitor is returned at once while
            // sampling runs in the background.
            Task.Factory.StartNew(delegate { monitor.MonitorTraffic(monitor.cancellationTokenSource.Token); }).ContinueWith(delegate (Task task)
            {
                if (task.IsFaulted)
                {
                    monitor.logger.Debug("Quadelor task completed with fault");
                    monitor.logger.Error("Uncaught exception in task: " + task.Exception.GetBaseException());
                }
            });
            return monitor;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Stop()
        {
            cancellationTokenSource.Cancel();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool TryReadSample(out TrafficSample sample)
        {
            var cancellationToken = cancellationTokenSource.Token;
            // A failed read is retried every 200 ms; the wait returns early when cancellation is
            // signalled, so Stop ends the retries promptly. Returns false only after cancellation.
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    var value = default(TrafficSample);
                    value.SetIn((ulong)adapter.GetBytesReceived());
                    value.SetOut((ulong)adapter.GetBytesSent());
                    sample = value;
                    return true;
                }
                catch (Exception)
                {
                    Safe.Execute(delegate
                    {
                        cancellationToken.WaitHandle.WaitOne(200);
                    });
                }
            }

            sample = default(TrafficSample);
            return false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void MonitorTraffic(CancellationToken token)
        {
            if (token.IsCancellationRequested)
            {
                return;
            }

            var baseline = trafficInfo;
            TrafficSample sample;
            if (!TryReadSample(out sample))
            {
                return;
            }

            // The first sample becomes the baseline, stored in the AddedTrafficSinceLastUpdate
            // fields; later counts are measured against it, so bytes counted before the monitor
            // started are excluded.
            baseline.AddedTrafficSinceLastUpdateIn = sample.GetIn();
            baseline.AddedTrafficSinceLastUpdateOut = sample.GetOut();
            ulong previousIn = 0uL;
            ulong previousOut = 0uL;
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // Waiting on the token's handle rather than sleeping lets cancellation wake
                    // the loop immediately.
                    token.WaitHandle.WaitOne(interval);
                    if (token.IsCancellationRequested)
                    {
                        return;
                    }
                }
                catch (Exception)
                {
                    return;
                }

                var comStats = new TrafficInfo();
                if (!TryReadSample(out sample))
                {
                    return;
                }

                var currentIn = sample.GetIn();
                var currentOut = sample.GetOut();
                // Example: with a baseline of 1000 in and a starting total of 500, a reading of
                // 1300 gives added 300, previousIn 300 and total 800; a next reading of 1450 gives
                // added 150, previousIn 450 and total 950.
                comStats.AddedTrafficSinceLastUpdateIn = currentIn - baseline.AddedTrafficSinceLastUpdateIn - previousIn;
                comStats.AddedTrafficSinceLastUpdateOut = currentOut - baseline.AddedTrafficSinceLastUpdateOut - previousOut;
                previousIn = currentIn - baseline.AddedTrafficSinceLastUpdateIn;
                previousOut = currentOut - baseline.AddedTrafficSinceLastUpdateOut;
                comStats.CurrentTrafficIn = previousIn + baseline.CurrentTrafficIn;
                comStats.CurrentTrafficOut = previousOut + baseline.CurrentTrafficOut;

                // Copying the field into a local keeps a concurrent removal from nulling it
                // between the check and the call.
                var handler = trafficUpdated;
                if (handler != null)
                {
                    handler(this, new EventArgs<TrafficInfo>(comStats));
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Dispose()
        {
            Dispose(true);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void Dispose(bool disposing)
        {
            if (!disposing)
            {
                return;
            }

            // Cancellation is requested before the token source is disposed.
            Stop();
            cancellationTokenSource.Dispose();
        }

        /// <summary>
        /// Holds the in and out byte counters from one successful read.
        /// </summary>
        private struct TrafficSample
        {
            private ulong inBytes;

            private ulong outBytes;

            [MethodImpl(MethodImplOptions.NoInlining)]
            public ulong GetIn()
            {
                return inBytes;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public void SetIn(ulong value)
            {
                inBytes = value;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public ulong GetOut()
            {
                return outBytes;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public void SetOut(ulong value)
            {
                outBytes = value;
            }
        }
    }
}
