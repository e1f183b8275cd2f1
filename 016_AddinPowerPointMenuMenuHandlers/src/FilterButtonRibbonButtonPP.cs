/*
 * Drives a numbered row of ribbon filter buttons. Each button finds its filter by the index of its
 * ribbon command within a list that a subclass supplies through GetObjects. That lookup decides
 * the label, the tooltip, the icon for the applied or empty state, and enablement. Clicking turns
 * the filter into a FilterBaseInfo and hands it to the shared widget or global filter flow.
 * FinalizeRefresh runs after a filter change: it stops message filtering, refreshes schemas and
 * data, and always ends the UI operation.
 */
using AddinAPI;
using AddinInterfaces;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Filters;
using AddinMenu;
using AddinMenu.MenuHandlers;
using AddinPowerPointMenu.Properties;
using DotNetUtils;
using System.Drawing;
using System;
using System.Threading.Tasks;

namespace AddinPowerPointMenu.MenuHandlers
{
    public abstract class FilterButtonRibbonButtonPP : FiltersButtonBase
    {
        public override async Task Do(ICallContext context)
        {
            if (IsRunningOrLoading(context))
            {
                return;
            }

            try
            {
                // Unlike the global filter handler, errors here are shown to the user as an alert
                // with the exception message.
                LogHelper.Info("FilterButtonRibbonButtonPP " + context.FilePath);

                IRibbonObject? ribbonObject = GetRibbonFilter(context);

                if (ribbonObject == null)
                {
                    return;
                }

                // A ribbon object that cannot be turned into filter info makes the click do
                // nothing.
                FilterBaseInfo? filterBaseInfo = ribbonObject.ToFilterBaseInfo(context.FilePath);
                if (filterBaseInfo != null)
                {
                    await DoWidgetOrGlobalFilter(context, filterBaseInfo);
                }
            }
            catch (Exception ex)
            {
                Ctrl.Alerts.ErrorMessage(ex.Message);
            }
        }
        public override Bitmap? GetBitmap(ICallContext context)
        {
            var index = context.RibbonControl.GetCommandIndex();
            if (index == null)
                return null;

            IRibbonObject? ribbonObject = GetRibbonFilter(context);
            if (ribbonObject == null)
                return null;

            // The icon shows whether the filter is applied, and no icon is given when no filter is
            // at this button's index.
            if (!ribbonObject.IsApplied(context, AddinManager))
            {
                return Resources.Filterempty_32x32;
            }

            return Resources.Filterapplied_32x32;


        }

        public override string GetLabel(ICallContext context)
        {
            IRibbonObject? obj = GetRibbonFilter(context);
            if (obj != null)
            {
                return obj.DisplayName;
            }

            return "";
        }

        protected IRibbonObject? GetRibbonFilter(ICallContext context)
        {
            // With no running app or a blank file path, there is no filter to look up.
            if (context.RunningApp == null || context.RunningApp.File.IsNullOrWhiteSpace())
                return null;

            int? index = context.RibbonControl.GetCommandIndex();
            if (index == null)
                return null;

            // The command index is used as a position in the filters' custom order, so button
            // filter_3 shows whichever filter is at index 3 in that order.
            return GetObjects(context).GetFilterByCustomOrder(index.Value);
        }

        protected abstract RibbonFilters GetObjects(ICallContext context);

        public override bool IsEnabled(ICallContext context)
        {
            // The button is disabled during loading, when the external app window is open, when
            // logged out, during another UI operation or when the add-in UI is locked.
            return !Ctrl.WP.IsFileLoading(context) &&
                    GetRibbonFilter(context) != null &&
                    !Ctrl.WP.IsElectronOpenedNow &&
                    Ctrl.WP.IsLoggedIn() &&
                    !Ctrl.UI.IsRunningOperation &&
                    !AddinManager.LockUI;
        }

        public override string GetToolTip(ICallContext context)
        {
            IRibbonObject? obj = GetRibbonFilter(context);
            if (obj == null)
            {
                return "";
            }

            // In manual calculation mode the tooltip gives that warning instead of the filter's
            // values.
            if (!Ctrl.WP.IsAutoCalculateMode(context))
            {
                return Ctrl.RM.GetString("ExcelCalculationsManual");
            }

            return obj.GetValuesOrDefaultTooltip(context, AddinManager);
        }

        protected override async Task<bool> FinalizeRefresh(ICallContext context, FilterValues? values)
        {
            try
            {
                // A cancelled operation skips the refresh but still ends the UI operation in the
                // finally block.
                if (context.Cts.IsCancellationRequested)
                {
                    return false;
                }

                AddinManager.StopAndProcessAfterMessageFilter(context, false);

                return await Ctrl.WP.RefreshSchemasAndData(context, null);
            }
            catch (Exception ex)
            {
                ex.LogExceptionError(nameof(FinalizeRefresh), null);
            }
            finally
            {
                Ctrl.UI.EndOperation();
            }

            return false;
        }
    }

    /// <summary>
    /// Twelve ribbon ids share this handler, and each one is told apart through its command index.
    /// </summary>
    [MenuHandler(Names = new[]
    {
        "filter_1", "filter_2", "filter_3", "filter_4",
        "filter_5", "filter_6", "filter_7", "filter_8",
        "filter_9", "filter_10", "filter_11", "filter_12"
    })]
    public class FilterButtonRibbonPP : FilterButtonRibbonButtonPP
    {
        public override bool HideListOnlyButton => true;
        protected override RibbonFilters GetObjects(ICallContext context)
        {
            // Only non-list ribbon objects fill these buttons.
            return context.File.GetRibbonNonListObjects();
        }
    }
}
