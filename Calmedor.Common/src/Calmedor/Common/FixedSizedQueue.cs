/*
 * Keeps only the newest items up to a count limit. Each enqueue adds to a concurrent queue and
 * then removes the oldest entries until the count fits the limit. Enumeration walks the underlying
 * queue directly.
 */
namespace Calmedor.Common
{
    using System.Collections;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Runtime.CompilerServices;

    public class FixedSizedQueue<T> : IEnumerable<T>
    {
        private readonly int limit;

        private readonly ConcurrentQueue<T> queue;

        private readonly object syncRoot;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public FixedSizedQueue(int limit)
        {
            this.limit = limit;
            this.queue = new ConcurrentQueue<T>();
            this.syncRoot = new object();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Enqueue(T item)
        {
            this.queue.Enqueue(item);
            // The lock stops concurrent callers from trimming at the same time, but the add above
            // happens outside it.
            lock (syncRoot)
            {
                T tempItem;
                // With limit 3 and four items queued, the oldest item is removed; a limit of zero
                // or less empties the queue after every add.
                while (this.queue.Count > this.limit && this.queue.TryDequeue(out tempItem)) { }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public IEnumerator<T> GetEnumerator()
        {
            return queue.GetEnumerator();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
