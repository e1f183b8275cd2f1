using System;
using System.Threading;
using System.Threading.Tasks;

namespace DotNetUtils
{
    public static class Retry
    {
        public delegate bool DelayCallback(object param);

        public delegate bool RetryCallback(int attemptNumber);

        public delegate TimeSpan SleepPeriodCallback(int attemptNumber);

        public delegate void OnFinishedCallback(int tries);

        /// <summary>
        /// Fire-and-forget: always returns true at once; the callback's result is ignored and the
        /// timer disposes itself after the single run.
        /// </summary>
        public static bool DoWithDelay(DelayCallback callback, object param, TimeSpan timeSpan)
        {
            Timer delayTimer = null;
            // Started only once assigned: a timer started by its constructor can fire (under load, even
            // after a positive delay) while delayTimer is still null.
            delayTimer = new Timer((obj) =>
            {
                try
                {
                    callback(param);
                }
                finally
                {
                    delayTimer.Dispose();
                }
            }, null, Timeout.Infinite, -1);
            delayTimer.Change((int)timeSpan.TotalMilliseconds, -1);
            return true;
        }

        /// <summary>
        /// Retry some code
        /// </summary>
        /// <param name="callMethod"> Method to run. should return true on success</param>
        /// <param name="sleepPeriod"> Time span to wait between attempts </param>
        /// <param name="tryCount"> total number of attempts </param>
        /// <param name="retryCallback">if we return false, we will stop all attempts</param>
        /// <param name="sleepPeriodCallback">override default sleep period by return the next sleep period</param>
        public static bool DoWithRetry(Func<bool> callMethod, TimeSpan sleepPeriod, int tryCount = 1, RetryCallback retryCallback = null, SleepPeriodCallback sleepPeriodCallback = null, OnFinishedCallback onFinished = null)
        {
            // onFinished gets the number of attempts made.
            int attempts = 0;
            try {
            // Returns the last attempt's result; an exception leaves res at its previous value and
            // is swallowed, moving on to the next attempt.
            bool res = false;
            for (int i = 0; i < tryCount; i++)
            {
                try
                {
                    attempts++;
                    res = callMethod();
                    if (res)
                    {
                        break;
                    }

                    if (retryCallback != null)
                    {
                        bool cont = retryCallback(i);
                        if (!cont)
                        {
                            break;
                        }
                    }

                    TimeSpan sleepTime = sleepPeriod;
                    if (sleepPeriodCallback != null)
                    {
                        sleepTime = sleepPeriodCallback(i);
                    }
                    // Sleeps also after the final failed attempt, so total time includes one extra
                    // sleep period.
                    Thread.Sleep(sleepTime);
                }
                catch
                {
                }
            }
            return res;
            } finally { onFinished?.Invoke(attempts); }
        }

        /// <summary>
        /// Async version of DoWithRetry
        /// </summary>
        /// <param name="callMethod">Method to run. should return true on success</param>
        /// <param name="sleepPeriod">Time span to wait between attempts</param>
        /// <param name="tryCount">total number of attempts</param>
        /// <param name="retryCallback">if we return false, we will stop all attempts</param>
        /// <param name="sleepPeriodCallback">override default sleep period by return the next sleep period</param>
        public static async Task DoWithRetryAsync(Func<Task<bool>> callMethod, TimeSpan sleepPeriod, CancellationToken cancellationToken, int tryCount = 1, RetryCallback retryCallback = null, SleepPeriodCallback sleepPeriodCallback = null, OnFinishedCallback onFinished = null, Func<Exception, bool> onException = null)
        {
            // onFinished gets the number of attempts made; onException returning false stops the attempts.
            int attempts = 0;
            try {
            // No result is returned; callers learn of success only through callMethod's own side
            // effects.
            bool stop = false;
            for (int i = 0; i < tryCount && !stop; i++)
            {
                var sleepTime = sleepPeriod;
                bool success = false;
                try
                {
                    // Checked before each attempt so a cancelled token stops without another call.
                    if (cancellationToken.IsDisposedOrCancelled())
                    {
                        stop = true;
                        break;
                    }
                    if (sleepPeriodCallback != null)
                    {
                        sleepTime = sleepPeriodCallback(i);
                    }
                    attempts++;
                    success = await callMethod();
                    if (success)
                    {
                        break;
                    }


                    if (retryCallback != null)
                    {
                        bool cont = retryCallback(i);
                        if (!cont)
                        {
                            break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    ex.LogExceptionWarn(nameof(DoWithRetryAsync));
                    if (onException != null && !onException(ex)) break;
                    // After an exception, stopping depends only on cancellation, not on
                    // retryCallback.
                    stop = cancellationToken.IsDisposedOrCancelled();
                }
                finally
                {
                    // Sleeps only after a failure that did not stop the loop; a retryCallback
                    // break still sleeps once before leaving. Thread.Sleep blocks the calling
                    // thread even though the method is async.
                    if (!success && !stop)
                    {
                        Thread.Sleep(sleepTime);
                    }
                }
            }
            } finally { onFinished?.Invoke(attempts); }
        }
    }
}
