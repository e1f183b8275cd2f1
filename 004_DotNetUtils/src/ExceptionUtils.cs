using System;
using Newtonsoft.Json;

namespace DotNetUtils
{
    /// <summary>
    /// Logs an exception through LogHelper with a message and an optional parameter object (as
    /// JSON); withStackTrace adds the stack trace, shouldRethrow throws the exception again once logged. Returns the text logged.
    /// </summary>
    public static class ExceptionUtils
    {
        public static string LogExceptionError(this Exception e, string message = null, object param = null, bool withStackTrace = false)
        {
            var text = Format(e, message, param, withStackTrace);
            LogHelper.Error(text);
            return text;
        }

        /// <summary>The form that names where it failed; the exception's message is always in the text logged and returned.</summary>
        public static string LogExceptionError(this Exception e, string where, bool message) => LogExceptionError(e, where);

        public static string LogExceptionWarn(this Exception e, string message = null, object param = null, bool withStackTrace = false, bool shouldRethrow = false)
        {
            var text = Format(e, message, param, withStackTrace);
            LogHelper.Warn(text);
            if (shouldRethrow)
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e).Throw();
            return text;
        }

        public static string LogExceptionDebug(this Exception e, string message, object param = null, bool withStackTrace = false, bool shouldRethrow = false)
        {
            var text = Format(e, message, param, withStackTrace);
            LogHelper.Debug(text);
            if (shouldRethrow)
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e).Throw();
            return text;
        }

        private static string Format(Exception e, string message, object param, bool withStackTrace)
        {
            var text = $"{message} -> {e?.GetType().Name}: {e?.Message}";
            if (param != null)
            {
                try
                {
                    text += " param=" + JsonConvert.SerializeObject(param);
                }
                catch (Exception)
                {
                    text += " param=" + param;
                }
            }
            if (e?.InnerException != null)
                text += " inner: " + e.InnerException.Message;
            if (withStackTrace)
                text += Environment.NewLine + e?.StackTrace;
            return text;
        }
    }
}
