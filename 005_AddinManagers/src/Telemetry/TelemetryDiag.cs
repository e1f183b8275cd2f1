using DotNetUtils;
using log4net;

namespace AddinManagers.Telemetry
{
    /// <summary>
    /// Writes telemetry diagnostics at warn level, with the dr.telemetry_internal thread
    /// property set for the duration of the call and restored afterwards.
    /// </summary>
    internal static class TelemetryDiag
    {
        public static void Warn(string message)
        {
            // Saved so a nested call or an earlier value on the same thread is restored instead of
            // wiped.
            object prior = ThreadContext.Properties["dr.telemetry_internal"];
            ThreadContext.Properties["dr.telemetry_internal"] = true;
            try
            {
                LogHelper.Warn(message);
            }
            finally
            {
                if (prior != null)
                {
                    ThreadContext.Properties["dr.telemetry_internal"] = prior;
                }
                else
                {
                    // Removed rather than set to null so the property is absent, as it was before
                    // the call.
                    ThreadContext.Properties.Remove("dr.telemetry_internal");
                }
            }
        }
    }
}
