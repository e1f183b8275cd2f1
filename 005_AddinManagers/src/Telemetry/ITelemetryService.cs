/*
 * Contract for sending telemetry: refresh summaries with their outcome, refresh exceptions, named
 * events and trace messages, whose severity defaults to Information.
 */
using System;
using AddinInterfaces.Models.Performance;

namespace AddinManagers.Telemetry
{
    public interface ITelemetryService
    {
        void TrackRefreshSummary(RefreshPerformanceSummary summary, bool succeeded, string fileBoxName, string documentVersionId);

        void TrackRefreshException(Exception exception, string fileBoxName);

        void TrackEvent(string eventName);

        void TrackTrace(string message, TelemetrySeverity severity = TelemetrySeverity.Information);
    }
}
