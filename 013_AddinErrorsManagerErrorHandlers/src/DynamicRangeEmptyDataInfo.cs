/*
 * Informational handler for a dynamic range with no rows. It never resolves anything and
 * validation always passes. Its help text and help action read the range name from a
 * DynamicRangeDataError, and HelpString picks one of two messages depending on the error's
 * ClearData flag.
 */
using System;
using System.Threading.Tasks;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.DynamicRanges;
using AddinInterfaces.Models.Errors;
using DotNetUtils;
using Talvezo.DotNet.WinUtils;

namespace AddinErrorsManager.ErrorHandlers
{
    [ErrorHandlerAtt(Name = "DynamicRangeEmptyDataInfo")]
    public class DynamicRangeEmptyDataInfo : ErrorHandlerBase
    {
        public const string EmptyDynamicRange = "Empty Dynamic Range";

        /// <summary>
        /// Returns false without resetting Result; CanTryResolve also reports false for every
        /// error.
        /// </summary>
        public override Task<bool> TryResolve(ICallContext context, ControlObjects controlObjects, DataError err, ConfirmOperation confirmOperation = null)
        {
            return Task.FromResult(false);
        }

        public override async Task<bool> Validate(ICallContext context, ControlObjects controlObjects)
        {
            try
            {
                ClearResult();
                await controlObjects.UI.SynchronizationContext;
                return true;
            }
            catch (Exception exception)
            {
                exception.LogExceptionError(nameof(DynamicRangeEmptyDataInfo));
            }
            return true;
        }

        public override Task DoHelpAction(ICallContext context, ControlObjects controlObjects, DataError err)
        {
            // Other error types get no message, and the returned task is already complete either
            // way.
            if (err is DynamicRangeDataError drErr)
            {
                controlObjects.Alerts.InfoMessage(
                    $"The [{drErr.Name}] dynamic range has no rows available. Please review potential conflicts in dynamic range settings and workbook filters. For further assistance, please contact support.");
            }

            return Task.CompletedTask;
        }

        public override bool UseHelpAction(DataError err)
        {
            return true;
        }


        public override bool IsSelectable => true;
        public override bool NeedPostRefresh => true;

        public override bool CanTryResolve(DataError err)
        {
            return false;
        }

        public override string HelpString(DataError err)
        {
            // The property pattern matches only a DynamicRangeDataError with ClearData true. For
            // example, a range named Sales yields "No data available in the [Sales] dynamic range.
            // The data was cleared during the last refresh."
            if (err is DynamicRangeDataError { ClearData: true })
            {
                return
                    $"No data available in the [{((DynamicRangeDataError)err)?.Name}] dynamic range. The data was cleared during the last refresh.";
            }

            // For a null err, the conditional access gives a null name, so the text reads "[] has
            // no rows to show."
            return $"[{((DynamicRangeDataError)err)?.Name}] has no rows to show.";
        }

        public override string Name => EmptyDynamicRange;
    }
}
