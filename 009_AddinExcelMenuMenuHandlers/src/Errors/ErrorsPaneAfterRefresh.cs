using System.Collections.Generic;
using System.Linq;
using AddinInterfaces.Models.Errors;
using AddinInterfaces.Models.Refresh;

namespace AddinExcelMenu.MenuHandlers.Errors
{
    public static class ErrorsPaneAfterRefresh
    {
        // True for the refresh windows where the missing-function resolution owns the Errors pane,
        // so the add-in must not auto-open it.
        public static bool IsSkipped(object refreshParam)
        {
            // Any other parameter type, including null, is never skipped.
            return refreshParam is RefreshContextParams refreshContextParams
                   && (refreshContextParams.RefreshOrigin == "RemovingFunction"
                       || refreshContextParams.AddMissingFunctions);
        }

        // True when the Errors pane itself must be opened after a refresh ends.
        public static bool ShouldOpen(bool showOnRefresh, IEnumerable<DataError> entries)
        {
            // A null or empty entry list never opens the pane, whatever showOnRefresh is.
            return showOnRefresh && entries != null && entries.Any(OpensPane);
        }

        // True when a single entry is an actionable error that should auto-open the Errors pane.
        public static bool OpensPane(DataError entry)
        {
            // Only Error severity counts; MissingInId and LogOlder errors never auto-open the pane
            // on their own.
            return entry != null
                   && entry.Severity == DataErrorSeverity.Error
                   && entry.DataErrorType != DataErrorType.MissingInId
                   && entry.DataErrorType != DataErrorType.LogOlder;
        }

        // True when missing-function errors should be resolved on this refresh.
        public static bool ShouldResolveMissingFunctions(bool uiTriggered, int missingFunctionCount, bool operationRunning)
        {
            // Resolution requires a UI trigger, at least one missing function and no running
            // operation; a count of zero or less never resolves.
            return uiTriggered && missingFunctionCount > 0 && !operationRunning;
        }
    }
}
