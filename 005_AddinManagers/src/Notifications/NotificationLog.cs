/*
 * Logs a failure twice: a warning with the exception type and stack trace, and a debug entry with
 * the full exception text.
 */
using System;
using DotNetUtils;

namespace AddinManagers.Notifications
{
    public static class NotificationLog
    {
        public static void Failure(string what, Exception ex)
        {
            LogHelper.Warn(what + " failed: " + ex.GetType().Name + " StackTrace=" + ex.StackTrace);
            LogHelper.Debug($"{what} failed: {ex}");
        }
    }
}
