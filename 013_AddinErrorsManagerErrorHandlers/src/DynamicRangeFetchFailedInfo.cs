/*
 * Informational handler for a dynamic range whose refresh failed and still shows its earlier rows.
 * It never resolves and always validates. Its help action shows the same text that HelpString
 * builds from MessageFormat.
 */
using System.Collections.Concurrent;
using System.Threading.Tasks;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.DynamicRanges;
using AddinInterfaces.Models.Errors;
using AddinInterfaces.Models.Widgets;
using ExcelExtensions;
using Microsoft.Office.Interop.Excel;
using Action = System.Action;
using Range = Microsoft.Office.Interop.Excel.Range;

namespace AddinErrorsManager.ErrorHandlers
{
    [ErrorHandlerAtt(Name = "DynamicRangeFetchFailedInfo")]
    public class DynamicRangeFetchFailedInfo : ErrorHandlerBase
    {
        /// <summary>
        /// Same value as the Name given in the ErrorHandlerAtt attribute above.
        /// </summary>
        public const string ResolverName = "DynamicRangeFetchFailedInfo";
        public const string DynamicRangeNotRefreshed = "Dynamic Range Not Refreshed";
        public const string MessageFormat = "[{0}] could not be refreshed. It shows its previous rows. Refresh again later.";

        public override Task<bool> TryResolve(ICallContext context, ControlObjects controlObjects, DataError err, ConfirmOperation confirmOperation = null)
        {
            return Task.FromResult(false);
        }

        /// <summary>
        /// Unlike the other handlers here, this one does not switch to the UI context; it only
        /// resets Result and passes.
        /// </summary>
        public override Task<bool> Validate(ICallContext context, ControlObjects controlObjects)
        {
            ClearResult();
            return Task.FromResult(true);
        }

        public override Task DoHelpAction(ICallContext context, ControlObjects controlObjects, DataError err)
        {
            controlObjects.Alerts.InfoMessage(HelpString(err));
            return Task.CompletedTask;
        }

        public override bool UseHelpAction(DataError err)
        {
            return true;
        }

        public override bool CanTryResolve(DataError err)
        {
            return false;
        }

        public override string HelpString(DataError err)
        {
            // Example: a range named Sales gives "[Sales] could not be refreshed. It shows its
            // previous rows. Refresh again later."; a null err leaves the brackets empty.
            return string.Format(MessageFormat, ((DynamicRangeDataError)err)?.Name) ;
        }

        public override string Name => DynamicRangeNotRefreshed;
    }
}
