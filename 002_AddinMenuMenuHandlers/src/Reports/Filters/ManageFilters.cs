/*
 * Opens the filters editor dialog from the ribbon and, when a filter was deleted in it, refreshes
 * schemas and data. Do checks filter availability and whether an operation is already running,
 * sends analytics and shows the modal editor. After the editor closes, it reads FilterDeleted.
 * Split files with restrictions disable the button and get a dedicated tooltip. ManageFiltersPP
 * reuses the whole flow with add/edit turned off and GlobalFiltersOnly turned on.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using AddinAPI;
using AddinInterfaces.Interfaces;
using AddinManagers.Helpers;
using AddinMenu.MenuHandlers.Reports.Functions;
using DotNetUtils;
using Talvezo.DotNet.WinUtils;

namespace AddinMenu.MenuHandlers.Reports.Filters
{
    [MenuHandler(Names = new[] { "manage_filters_function_ribbon" })]
    public class ManageFilters : FunctionBase
    {
        // Do passes these flags to the editor, so subclasses change what the dialog allows without
        // copying Do.
        protected virtual bool EnableAddEdit => true;
        protected virtual bool GlobalFiltersOnly => false;
        public override bool IsEnabled(ICallContext context)
        {
            if (SplitFileHelper.IsSplitFileWithRestrictions(context, Ctrl))
                return false;

            return base.IsEnabled(context);
        }

        public override string GetToolTip(ICallContext context)
        {
            if (SplitFileHelper.IsSplitFileWithRestrictions(context, Ctrl))
                return SplitFileHelper.GetSplitFileTooltip(Ctrl);

            return base.GetToolTip(context);
        }

        public override async Task Do(ICallContext context)
        {
            // Stops before analytics or the dialog when filters are not available for this
            // context.
            if (!Ctrl.BudgetsManager.CheckAndHandleFiltersAvailability(context))
                return;

            // if running show label
            if (IsRunningOrLoading(context))
                return;

            try
            {
                AnalyticsData analyticsData = Analytics(context);
                Ctrl.API.SendTrackAnalytics(analyticsData, context.Cts.Token);

                using FiltersEditor f = new()
                {
                    CurrentRibbonFilters = context.File.GetRibbonObjects(),
                    Context = context,
                    ControlObjects = Ctrl,
                    EnableAddEdit = EnableAddEdit,
                    GlobalFiltersOnly = GlobalFiltersOnly
                };
                // ShowDialog blocks until the editor closes, so FilterDeleted below reflects what
                // the user did in it.
                f.ShowDialog(AddinManager.CurrentContext().ActiveWin32Window());

                // The finally below calls EndOperation whether or not the refresh branch ran.
                try
                {
                    if (f.FilterDeleted)
                    {
                        // BeginOperation is awaited with ConfigureAwait(false), so the next await
                        // moves back onto the UI synchronization context before the refresh runs.
                        await Ctrl.UI.BeginOperation(true, true, context.Cts, Ctrl.RM.GetString("RefreshData")).ConfigureAwait(false);
                        await Ctrl.UI.SynchronizationContext;
                        await Ctrl.WP.RefreshSchemasAndData(context,
                            new AnalyticsDataExcel(AnalyticsConstants.REPORT_REFRESH_DATA, context) { Programmatic = true });
                    }
                }
                catch (Exception err)
                {
                    Ctrl.Alerts.ErrorMessage(err.Message);
                }
                finally
                {
                    LogHelper.Info("ManageFilters -> RefreshData -> Ended.");
                    Ctrl.UI.EndOperation();
                }
            }
            catch (Exception err)
            {
                // Errors from analytics or from building or showing the editor are reported to the
                // user here rather than rethrown.
                Ctrl.Alerts.ErrorMessage(err.Message);
            }
            finally
            {
                LogHelper.Info("ManageFilters -> Ended.");
            }
        }

        public override Bitmap GetBitmap(ICallContext context)
        {
            return null;
        }

        public override string GetLabel(ICallContext context)
        {
            return Ctrl.RM.GetString("ManageFiltersButton");
        }

        protected override AnalyticsData Analytics(ICallContext context)
        {
            return new AnalyticsDataExcel(AnalyticsConstants.OPEN_TABLE_FILTERS_MANAGEMENT, context);
        }
    }

    [MenuHandler(Names = new[] { "manage_filters_function_ribbon_pp" })]
    public class ManageFiltersPP : ManageFilters
    {
        protected override bool EnableAddEdit => false;
        protected override bool GlobalFiltersOnly => true;
    }
}
