/*
 * Runs the data refresh for new-functions mode. It returns early if work is already running.
 * Otherwise it tags the event source, starts a UI operation and sends analytics. It then hands off
 * to the functions-data refresher and ends the operation in a finally block.
 */
using AddinInterfaces.Interfaces;
using AddinAPI;
using System.Threading.Tasks;
using DotNetUtils;
using System.Drawing;
using Talvezo.DotNet.WinUtils;
using AddinInterfaces.Models;
using System;

namespace AddinExcelMenu.MenuHandlers
{
    [MenuHandler(Names = new string[] { "refresh_functions_data_ribbon", "refresh_functions_data_menu", "refresh_functions_data_table_menu" })]
    public class RefreshFunctionsData : RefreshBase
    {
        public override async Task Do(ICallContext context)
        {
            LogHelper.Info($"RefreshFunctionsData -> Begin {context.FilePath}");
            // Returns before any UI or analytics work if a refresh or load is already in progress.
            if (IsRunningOrLoading(context))
            {
                return;
            }
            try
            {
                context.AppEventSource = ApplicationEvents.REFRESH_FUNCTIONS;
                await Ctrl.UI.BeginOperation(true, true, context.Cts, Ctrl.RM.GetString("RefreshData"), false, context).ConfigureAwait(false);
                // The ConfigureAwait(false) above may leave the UI thread, so this switches back
                // before analytics and the refresh run.
                await Ctrl.UI.SynchronizationContext;
                AnalyticsDataExcel analyticsData = new AnalyticsDataExcel(AnalyticsConstants.REPORT_REFRESH_DATA, context);
                Ctrl.API.SendTrackAnalytics(analyticsData, context.Cts.Token);
                await Ctrl.FunctionsData.RefreshData(context, true, true, analyticsData);
            }
            catch (Exception e)
            {
                // Failures are logged and shown as an alert instead of propagating to the caller.
                Ctrl.Alerts.ErrorMessage(e.LogExceptionError("RefreshFunctionsData"), false);
            }
            finally
            {
                // Runs on success and on failure, so the operation started above is ended either
                // way.
                Ctrl.UI.EndOperation();
            }
            LogHelper.Info($"RefreshFunctionsData -> End {context.FilePath}");
        }

        public override bool IsVisible(ICallContext context)
        {
            return Ctrl.WP.IsNewFunctionsMode(context);
        }

        public override string GetLabel(ICallContext context)
        {
            return Ctrl.RM.GetString("RefreshButton");
        }

        public override Bitmap GetBitmap(ICallContext context)
        {
            // A fixed icon replaces the base class's refresh-state icon logic.
            return Properties.Resources.Refresh_32x32;
        }
    }
}
