/*
 * Opens the filters editor in list-creation mode from the ribbon and, if a filter was deleted
 * there, refreshes schemas and data. The flow matches the filters manager: skip while running or
 * loading, send analytics, show the modal editor, then refresh inside a begin/end operation pair.
 * Do makes no filter availability or split-file check before opening the editor.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using AddinAPI;
using AddinInterfaces.Interfaces;
using AddinMenu.MenuHandlers.Reports.Functions;
using DotNetUtils;
using Talvezo.DotNet.WinUtils;

namespace AddinMenu.MenuHandlers.Reports.Filters
{
    [MenuHandler(Names = new[] { "manage_lists_function_ribbon" })]
    public class ManageLists : FunctionBase
    {
        public override async Task Do(ICallContext context)
        {

            // if running show label
            if (IsRunningOrLoading(context))
                return;

            try
            {
                AnalyticsData analyticsData = Analytics(context);
                Ctrl.API.SendTrackAnalytics(analyticsData, context.Cts.Token);

                // Besides the context and ribbon objects, only CreateLists is set on the editor.
                // The using block keeps the form alive until the refresh step has read
                // FilterDeleted.
                using (FiltersEditor form = new()
                {
                    CreateLists = true,
                    ControlObjects = Ctrl,
                    CurrentRibbonFilters = context.File.GetRibbonObjects(),
                    Context = context
                })
                {
                    form.ShowDialog(AddinManager.CurrentContext().ActiveWin32Window());
                    try
                    {
                        if (form.FilterDeleted)
                        {
                            // The operation is started only when something was deleted, and the
                            // finally below ends it in every case.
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
            }
            catch (Exception err)
            {
                // Failures before or while showing the editor appear as an error message instead
                // of propagating.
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
            return Ctrl.RM.GetString("ManageListsButton");
        }

        protected override AnalyticsData Analytics(ICallContext context)
        {
            return new AnalyticsDataExcel(AnalyticsConstants.OPEN_LISTS_MANAGEMENT, context);
        }
    }
}
