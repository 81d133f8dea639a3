/*
 * Cancels a token source without failing: a null source is skipped and an already disposed source
 * is ignored.
 */
namespace Calmedor.Common
{
    using System;
    using System.Runtime.CompilerServices;
    using System.Threading;

    public static class CancellationTokenSourceExtensions
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void CancelSafe(this CancellationTokenSource e)
        {
            if (e == null)
            {
                return;
            }

            // Cancel on a disposed source throws ObjectDisposedException, which is swallowed here.
            try
            {
                e.Cancel();
            }
            catch (ObjectDisposedException)
            {
                /* Ignore */
            }
        }
    }
}
