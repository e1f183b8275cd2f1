/*
 * Refreshes only the table widget under the current selection, in new-functions mode. After the
 * running-work guard it sends analytics and honours a document-level switch that disables table
 * refreshes. It then takes the first widget under the selection, which must have a new-style table
 * config. A UI operation starts and the tables refresher receives a collection holding just that
 * widget.
 */
using AddinInterfaces.Interfaces;
using AddinAPI;
using System.Threading.Tasks;
using DotNetUtils;
using Talvezo.DotNet.WinUtils;
using AddinInterfaces.Models.Widgets;
using AddinInterfaces.Models;
using System;
using System.Drawing;

namespace AddinExcelMenu.MenuHandlers
{
    [MenuHandler(Names = new string[] { "refresh_table_table_ribbon", "refresh_table_table_menu", "refresh_table_table_ribbon_connect" })]
    public class RefreshTable : RefreshBase
    {
        public async override Task Do(ICallContext context)
        {
            if (IsRunningOrLoading(context))
            {
                return;
            }
            try
            {
                LogHelper.Debug("RefreshTable -> Begin");
                // Analytics are sent before the disabled and selection checks, so an event is
                // recorded even when nothing is refreshed.
                AnalyticsData analyticsData = Analytics(context);
                Ctrl.API.SendTrackAnalytics(analyticsData, context.Cts.Token);
                // Returning here, or at the selection check, still passes through the finally
                // block and calls EndOperation.
                if (Ctrl.DataStorage.IsDrTablesRefreshDisabled(context.RunningApp.Document))
                {
                    Ctrl.Alerts.InfoMessage(Ctrl.RM.GetString("TablesRefreshDisabled"));
                    return;
                }
                WidgetWrap widgetWrap = GetFirstWidgetUnderSelection(context, false);
                // A null wrap, a null widget or a config that is not a new table ends with only a
                // warning log and no alert.
                if (widgetWrap?.Widget is null || !widgetWrap.Widget.Config.IsNewTable())
                {
                    LogHelper.Warn("No relevant table widget found.");
                    return;
                }
                // The progress text is filled with the widget's schema name through
                // SafeSchemaName.
                await Ctrl.UI.BeginOperation(true, true, context.Cts, string.Format(Ctrl.RM.GetString("RefreshParam1"), widgetWrap.Widget.SafeSchemaName())).ConfigureAwait(continueOnCapturedContext: false);
                await Ctrl.UI.SynchronizationContext;
                // Wrapping the single widget in a Widgets collection limits the shared tables
                // refresher to that one table.
                await Ctrl.TablesData.RefreshData(context, false, new Widgets(new[] { widgetWrap.Widget }, Ctrl), true, analyticsData);
            }
            catch (Exception e)
            {
                e.LogExceptionError("RefreshTable");
                Ctrl.Alerts.ErrorMessage(Ctrl.RM.GetString("RefreshTableError"));
            }
            finally
            {
                Ctrl.UI.EndOperation();
            }
            LogHelper.Debug("RefreshTable -> End");
        }

        // Calculation mode is not enforced for a single-table refresh; DoValidateCalculationMode
        // below also returns false.
        protected override bool ValidateCalculationMode(ICallContext context)
        {
            return true;
        }

        public override bool IsVisible(ICallContext context)
        {
            return Ctrl.WP.IsNewFunctionsMode(context);
        }

        public override string GetLabel(ICallContext context)
        {
            return Ctrl.RM.GetString("RefreshSelectedTableButton");
        }

        public override Bitmap GetBitmap(ICallContext context)
        {
            // Returns no image, replacing the base class's icon logic.
            return null;
        }

        public override bool DoValidateCalculationMode => false;

        protected override AnalyticsData Analytics(ICallContext context)
        {
            // The event name is picked by role, but it is used only when the base analytics come
            // back null.
            string analyticEvent = IsVisibleByRole() ? AnalyticsConstants.REFRESH_TABLE_DATA : AnalyticsConstants.REFRESH_TABLE_DATA_CONNECT;
            AnalyticsData analytics = base.Analytics(context);
            return analytics ?? new AnalyticsDataExcel(analyticEvent, context);
        }
    }
}
