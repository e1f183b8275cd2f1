/*
 * Implements ITelemetryService with empty bodies, so every tracking call returns at once and
 * nothing is recorded, exported or sent, whatever arguments are passed, null included.
 */
using AddinInterfaces.Models.Performance;

namespace AddinManagers.Telemetry
{
    public sealed class NoOpTelemetryService : ITelemetryService
    {
        public void TrackRefreshSummary(RefreshPerformanceSummary summary, bool succeeded, string fileBoxName, string documentVersionId) { }
        public void TrackRefreshException(System.Exception exception, string fileBoxName) { }
        public void TrackEvent(string eventName) { }
        public void TrackTrace(string message, TelemetrySeverity severity = TelemetrySeverity.Information) { }
    }
}
