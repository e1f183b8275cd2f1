/*
 * Runs the table refresh from the ribbon and table-menu commands. It stops early while another
 * operation is running or loading, or when table refresh is disabled for the document. Otherwise
 * it opens a UI operation, switches to the UI thread, sends an analytics event and refreshes the
 * table data. The finally block ends the UI operation on every path through the try, and any
 * exception is logged and shown as an error alert rather than thrown to the caller.
 */
using AddinAPI;
using AddinExcelMenu.Properties;
using AddinMenu.MenuHandlers;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using System;
using System.Drawing;
using System.Threading.Tasks;
using ExcelExtensions;
using DotNetUtils;
using Talvezo.DotNet.WinUtils;

namespace AddinExcelMenu.MenuHandlers
{
    [MenuHandler(Names = new[] { "refresh_tables_ribbon", "refresh_tables_table_menu"})]
    public class RefreshTables : RefreshBase
    {
        public override async Task Do(ICallContext context)
        {
            LogHelper.Info("RefreshTables -> Begin");

            if (IsRunningOrLoading(context))
            {
                return;
            }

            try
            {
                if (Ctrl.DataStorage.IsDrTablesRefreshDisabled(context.RunningApp.Document))
                {
                    Ctrl.Alerts.InfoMessage(Ctrl.RM.GetString("TablesRefreshDisabled"));
                    return;
                }

                context.AppEventSource = ApplicationEvents.TablesRefresh;

                await Ctrl.UI
                    .BeginOperation(true, true, context.Cts,
                        Ctrl.RM.GetString("RefreshTables"), false, context)
                    .ConfigureAwait(false);

                // ConfigureAwait(false) on BeginOperation lets the code after it resume on any
                // thread, so this await is what puts the analytics and refresh calls back on the
                // UI thread.
                await Ctrl.UI.SynchronizationContext; // continue on UI thread
                var eventData = new AnalyticsDataExcel(AnalyticsConstants.REFRESH_TABLES_DATA, context);
                Ctrl.API.SendTrackAnalytics(eventData, context.Cts.Token);
                // The same eventData object that was just sent as analytics is handed to the
                // refresh, so both use one event context.
                await Ctrl.TablesData.RefreshData(context, true, true, eventData)
                    .ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Ctrl.Alerts.ErrorMessage(ExceptionUtils.LogExceptionError(e, nameof(RefreshTables)));
            }
            finally
            {
                Ctrl.UI.EndOperation();
            }

            LogHelper.Info("RefreshTables -> End");
        }

        public override bool IsVisible(ICallContext context)
        {
            return Ctrl.WP.IsNewFunctionsMode(context) && !ExcelUtils.IsCsvFile(context.FilePath);
        }

        public override string GetLabel(ICallContext context)
        {
            return Ctrl.RM.GetString("RefreshButton");
        }

        public override Bitmap GetBitmap(ICallContext context)
        {
            return Resources.Refresh_32x32;
        }

        // Returning false opts this command out of the calculation-mode validation that
        // RefreshBase makes available.
        public override bool DoValidateCalculationMode => false;
    }
}
