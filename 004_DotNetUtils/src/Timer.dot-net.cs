/*
 * Extension methods that restart or shut down a System.Timers.Timer without ever throwing. A null
 * timer is ignored, and each step has its own empty catch, so a failure in one still lets the
 * later steps run.
 */
using System.Timers;

namespace DotNetUtils
{
    public static class SystemTimer
    {
        /// <summary>
        /// Setting Enabled to true starts the timer, and Start sets Enabled to true as well, so
        /// once the first step succeeds the second has no further effect.
        /// </summary>
        public static void SafeRestart(this Timer timer)
        {
            try
            {
                if (timer == null)
                {
                    return;
                }

                try
                {
                    timer.Enabled = true;
                }
                catch
                {
                }

                try
                {
                    timer.Start();
                }
                catch
                {
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Disables, stops and then disposes the timer. After this the timer cannot be restarted
        /// with SafeRestart.
        /// </summary>
        public static void SafeClose(this Timer timer)
        {
            try
            {
                if (timer == null)
                {
                    return;
                }

                try
                {
                    timer.Enabled = false;
                }
                catch
                {
                }

                try
                {
                    timer.Stop();
                }
                catch
                {
                }

                try
                {
                    timer.Dispose();
                }
                catch
                {
                }
            }
            catch
            {
            }
        }
    }
}
