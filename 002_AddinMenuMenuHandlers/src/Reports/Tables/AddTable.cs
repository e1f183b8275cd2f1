/*
 * Handles the add-table ribbon and menu commands. It stops early when IsRunningOrLoading reports
 * busy, then sends analytics and awaits GetElectron. For an "editTable" result it opens a progress
 * operation named after the result's function and passes the result to AfterSelectTable.
 * Exceptions become an error alert, and the finally block logs and calls EndOperation on every
 * exit from the try.
 */
using AddinAPI;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using DotNetUtils;
using Talvezo.DotNet.WinUtils;
using System;
using System.Drawing;
using System.Threading.Tasks;

namespace AddinMenu.MenuHandlers.Reports.Tables
{
    [MenuHandler(Names = new[] { "add_table_ribbon", "add_table_menu" })]
    public class AddTable : ManageTables
    {
        public override string GetLabel(ICallContext context)
        {
            return Ctrl.RM.GetString("AddTableButton");
        }

        public override Bitmap GetBitmap(ICallContext context)
        {
            return null;
        }

        public override async Task Do(ICallContext context)
        {
            if (IsRunningOrLoading(context, false))
            {
                return;
            }

            try
            {
                Ctrl.API.SendTrackAnalytics(Analytics(context), context.Cts.Token);
                // Passes -1 where EditSelectedTable passes the selected widget's schema id.
                // ConfigureAwait(false) lets the code after it run off the UI thread.
                var res = await GetElectron(context, -1).ConfigureAwait(false);

                // Returns to the add-in UI context before any UI work, since the await above may
                // resume elsewhere.
                await AddinManager.UiContext.SynchronizationContext;

                if (res == null)
                {
                    return;
                }

                await Ctrl.UI.BeginOperation(true, true, context.Cts, string.Format(Ctrl.RM.GetString("RefreshParam1"), res.FunctionName)).ConfigureAwait(false);

                await Ctrl.UI.SynchronizationContext;

                // Any other Command ends here, after the operation has been started.
                if (res.Command == "editTable")
                {
                    await AfterSelectTable(context, res);
                }
            }
            catch (Exception e)
            {
                Ctrl.Alerts.ErrorMessage(e.Message, false, null, null, null);
            }
            finally
            {
                DotNetUtils.LogHelper.Info("AddTable -> RefreshData -> Ended.");
                Ctrl.UI.EndOperation();
            }
        }

        protected override AnalyticsData Analytics(ICallContext context) => new AnalyticsDataExcel(AnalyticsConstants.ADD_NEW_TABLE, context);
    }
}
