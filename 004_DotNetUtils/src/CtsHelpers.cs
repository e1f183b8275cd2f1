/*
 * Cancellation helpers that never throw: one reports whether a token is finished, and one cancels
 * and disposes a source.
 */
using System.Threading;

namespace DotNetUtils
{
    public static class CtsHelpers
    {
        public static bool IsDisposedOrCancelled(this CancellationToken cts)
        {
            // Any exception, such as reading WaitHandle from a disposed source, is treated as
            // disposed and returns true.
            try
            {
                if (cts.WaitHandle == null)
                    return true;

                return cts.IsCancellationRequested;
            }
            catch
            {
            }

            return true;
        }

        public static void SafeCancelAndDispose(this CancellationTokenSource cts)
        {
            try
            {
                cts?.Cancel();
            }
            catch
            {
            }

            try
            {
                cts?.Dispose();
            }
            catch
            {
            }
        }

    }
}
