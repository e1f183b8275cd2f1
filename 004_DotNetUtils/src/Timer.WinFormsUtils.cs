/*
 * Stops and disposes a Windows Forms timer while ignoring null. Each step sits in its own empty
 * catch, so a failure in disabling or stopping still lets Dispose run, and no exception ever
 * reaches the caller.
 */
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace DotNetUtils
{
    public static class WinFormsTimer
    {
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
