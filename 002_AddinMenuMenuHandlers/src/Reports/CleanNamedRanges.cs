/*
 * Runs a ribbon command, registered under two handler names, that resolves duplicate named ranges
 * in the active workbook. Do returns early if another operation is running or loading. Otherwise
 * it opens a cancellable busy operation, records an analytics event and fetches the data-error
 * entry registered as "DuplicateNamedRanges". It then asks that entry to resolve itself and shows
 * its summary or its error. EndOperation in finally closes the busy state on success and on
 * exception alike. The command is enabled only for a valid file that is not loading and is not a
 * CSV file.
 */
using AddinAPI;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Errors;
using AddinMenu.Properties;
using DotNetUtils;
using Talvezo.DotNet.WinUtils;
using System;
using System.Threading.Tasks;
using SyncInterfaces.Models;

namespace AddinMenu.MenuHandlers.Reports
{
    [MenuHandler(Names = new[] { "clean_named_ranges", "clean_named_ranges_functions_ribbon" })]
    public class CleanNamedRanges : MenuHandlerBase
    {
        public override async Task Do (ICallContext context)
        {
            if (IsRunningOrLoading(context, false))
            {
                return;
            }
            try
            {
                // Each awaited call uses ConfigureAwait(false), so the code awaits the UI
                // synchronization context before it touches alerts or workbook state again.
                await Ctrl.UI.BeginOperation(true, true, context.Cts, Ctrl.RM.GetString ("Clearing")).ConfigureAwait (false);

                await Ctrl.UI.SynchronizationContext;

                SendTrackAnalytics(context, AnalyticsConstants.CLEAN_NAMED_RANGES);

                var dataError = Ctrl.DataErrorsTester.GetByName("DuplicateNamedRanges");
                // If no entry is registered under that name, the command only opens and closes the
                // busy operation.
                if (dataError != null)
                {
                    await (dataError.TryResolve(context, Ctrl))
                        .ConfigureAwait(false);

                    await Ctrl.UI.SynchronizationContext;

                    // A success with a blank summary, or a failure with a blank error, shows no
                    // message at all.
                    if (dataError.Result.Success && !dataError.Result.Summary.IsNullOrWhiteSpace())
                    {
                        Ctrl.Alerts.InfoMessage(dataError.Result.Summary, false);
                    }
                    else if (!dataError.Result.Success && !dataError.Result.Error.IsNullOrWhiteSpace())
                    {
                        Ctrl.Alerts.ErrorMessage(dataError.Result.Error, false);
                    }
                }
            }
            catch (Exception e)
            {
                Ctrl.Alerts.ErrorMessage(e.Message, false);
            }
            finally
            {
                Ctrl.UI.EndOperation();
            }
        }

        public override System.Drawing.Bitmap GetBitmap(ICallContext context)
        {
            return null;
        }

        public override string GetLabel(ICallContext context)
        {
            return Ctrl.RM.GetString("CleanNamedRangesButton");
        }

        public override bool IsEnabled(ICallContext context)
        {
            // IsEnabled is synchronous, so it blocks on the async validity check with .Result.
            return (IsValidFileAndNotLoading(context).Result &&
                   !ExcelUtils.IsCsvFile(context.FilePath));
        }

        public override bool IsLoggedOutVisible(ICallContext context)
        {
            return true;
        }

    }

}
