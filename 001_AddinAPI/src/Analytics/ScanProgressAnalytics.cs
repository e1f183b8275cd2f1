using System;
using System.Collections.Generic;
using System.Threading;
using AddinInterfaces.Interfaces;
using Microsoft.Extensions.Logging;

namespace AddinAPI.Analytics
{
    // Analytics events for the Scan Progress modal and the submit-confirmation modal.
    //
    // - "scan progress modal opened" when either modal appears; modal_name identifies which
    //   (scan_progress | submit_confirmation).
    // - "scan progress action taken" with action_name.
    public static class ScanProgressAnalytics
    {
        public const string ModalOpenedEvent = "scan progress modal opened";
        public const string ActionTakenEvent = "scan progress action taken";

        // Values for the "modal_name" property on "scan progress modal opened".
        public const string ScanProgressModal = "scan_progress";
        public const string SubmitConfirmationModal = "submit_confirmation";

        // Outcomes of a modal, mapped to action names by ActionNameFor.
        public const string OutcomeSubmitAnyway = "submit_anyway";
        public const string OutcomeCancel = "cancel";             // Cancel clicked
        public const string OutcomeDismissed = "dismissed";       // closed via the title-bar X
        public const string OutcomeNoAnswer = "no_answer";
        public const string OutcomeUnknown = "unknown";

        private const string ModalNameKey = "modal_name";
        private const string ActionNameKey = "action_name";
        private const string ScanProgressPctKey = "scan_progress_pct";
        private const string TablesCountKey = "tables_count";

        /// <summary>
        /// modalName should be ScanProgressModal or SubmitConfirmationModal; the value is not
        /// checked.
        /// </summary>
        public static AnalyticsDataExcel ModalOpened(ICallContext context, string modalName, int scanProgressPct, int tablesCount)
        {
            return Create(context, ModalOpenedEvent, ModalNameKey, modalName, scanProgressPct, tablesCount);
        }

        public static AnalyticsDataExcel ActionTaken(ICallContext context, string actionName, int scanProgressPct, int tablesCount)
        {
            return Create(context, ActionTakenEvent, ActionNameKey, actionName, scanProgressPct, tablesCount);
        }

        // action_name values for "scan progress action taken"; null for any other outcome.
        public static string ActionNameFor(string outcome)
        {
            // Only Submit anyway keeps its outcome string; no_answer, unknown and null give null,
            // and the caller must not send an action event for them.
            switch (outcome)
            {
                case OutcomeSubmitAnyway: return OutcomeSubmitAnyway;   // Submit anyway clicked
                // The event value differs from the outcome constant: "cancel" is sent as
                // "cancel_submit".
                case OutcomeCancel: return "cancel_submit";              // Cancel submit clicked
                case OutcomeDismissed: return "dismiss_window";          // closed via the title-bar X
                default: return null;
            }
        }

        // Sends analytics and swallows any failure: analytics is best-effort and
        // must never crash a button-click/close handler.
        public static void TrySend(IDRApi api, Func<AnalyticsData> build, CancellationToken token, string where)
        {
            try
            {
                // build runs inside the try, so a failure while building the event is swallowed
                // and logged like a send failure. With no api, nothing is built or sent.
                if (api != null) api.SendTrackAnalytics(build(), token);
            }
            catch (Exception ex)
            {
                // Logs as a warning under the caller's label and never rethrows, so a click or
                // close handler carries on whatever happens here.
                DotNetUtils.ExceptionUtils.LogExceptionWarn(ex, where, (ILogger)null, true);
            }
        }

        /// <summary>
        /// Both events carry the same three properties, with only the first key differing:
        /// modal_name or action_name.
        /// </summary>
        private static AnalyticsDataExcel Create(ICallContext context, string eventName, string nameKey, string name, int scanProgressPct, int tablesCount)
        {
            // The event name is passed to the constructor and also set as MixpanelEvent, so both
            // always match.
            return new AnalyticsDataExcel(eventName, context)
            {
                MixpanelEvent = eventName,
                MixpanelProperties = new Dictionary<string, object>
                {
                    { nameKey, name },
                    { ScanProgressPctKey, scanProgressPct },
                    { TablesCountKey, tablesCount }
                }
            };
        }
    }
}
