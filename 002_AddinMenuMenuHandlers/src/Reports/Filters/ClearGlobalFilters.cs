/*
 * Clears every global filter's value and the analysis built on it. After the availability and
 * not-running checks it begins an operation and sends FILTERS_CLEAR analytics. It then resets the
 * stored filter values, runs ClearAnalysis and finally refreshes schemas and data. Errors are
 * logged, and EndOperation runs in the finally block. The button stays visible when logged out,
 * and its enabled rules match the add-filter button.
 */
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Threading.Tasks;
using AddinAPI;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Electron;
using DotNetUtils;
using Talvezo.DotNet.WinUtils;
using Talvezo.DotNetModels.Reports;
using AddinManagers.Helpers;

namespace AddinMenu.MenuHandlers.Reports.Filters
{
    /// <summary>
    /// Handles clearing global filters and checks the state of the relevant buttons.
    /// </summary>
    [MenuHandler(Names = new[] { "clear_global_filters_ribbon", "clear_global_filters_ribbon_report" })]
    [SuppressMessage("ReSharper", "UnusedMember.Global")]
    public class ClearGlobalFilters : ReportBase
    {
        public override async Task Do(ICallContext context)
        {
            if (Ctrl.BudgetsManager.CheckAndHandleFiltersAvailability(context) &&
                !IsRunningOrLoading(context, false))
            {
                try
                {
                    await Ctrl.UI.BeginOperation(true, true, context.Cts).ConfigureAwait(false);

                    await Ctrl.UI.SynchronizationContext;

                    // Analytics is sent after BeginOperation here, so nothing is recorded if
                    // BeginOperation throws.
                    SendTrackAnalytics(context, AnalyticsConstants.FILTERS_CLEAR);

                    // Values are reset first so that the clear-analysis step and the final refresh
                    // both work from the cleared filters.
                    Ctrl.WP.GlobalFilterStorage.ResetFiltersValues(context);

                    LogHelper.Info($"{nameof(ClearGlobalFilters)} -> {nameof(AddinAPI.CommonTasks.ClearAnalysis)}");
                    await new AddinAPI.CommonTasks.ClearAnalysis(
                        Ctrl.GraphicHighlight,
                        Ctrl.Alerts,
                        Ctrl.AddinTasks,
                        Ctrl.NameRangesManager).Run(context);

                    // The refresh runs last, after both the reset and ClearAnalysis have finished.
                    await Ctrl.WP.RefreshSchemasAndData(context).ConfigureAwait(false);
                }
                catch (System.Exception exc)
                {
                    // Exceptions are logged under the tag "ClearGlobalFilters" and swallowed.
                    ExceptionUtils.LogExceptionError(exc, "ClearGlobalFilters");
                }
                finally
                {
                    Ctrl.UI.EndOperation();
                }
            }
        }

        public override Bitmap GetBitmap(ICallContext context)
        {
            return null;
        }

        public override string GetLabel(ICallContext context)
        {
            return Ctrl.RM.GetString(nameof(ListCommands.ClearGlobalFiltersButton));
        }

        public override bool IsVisible(ICallContext context)
        {
            return true;
        }

        // Unlike the add-filter handler, this button is shown when the user is logged out.
        public override bool IsLoggedOutVisible(ICallContext context)
        {
            return true;
        }

        public override bool IsEnabled(ICallContext context)
        {
            if (SplitFileHelper.IsSplitFileWithRestrictions(context, Ctrl))
            {
                return false;
            }

            if (IsViewerRole() && !HasGlobalFilters(context))
            {
                return false;
            }

            // Even when enabled by role and split-file rules, an empty file keeps the button
            // disabled.
            return base.IsEnabled(context) && !IsFileEmpty(context);
        }

        // Unlike the add-filter handler, this tooltip has no empty-file text.
        public override string GetToolTip(ICallContext context)
        {
            if (SplitFileHelper.IsSplitFileWithRestrictions(context, Ctrl))
            {
                return SplitFileHelper.GetSplitFileTooltip(Ctrl);
            }
            return base.GetToolTip(context);
        }
    }
}
