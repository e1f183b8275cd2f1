/*
 * Runs the Add Function command from each menu name listed in the attribute. Do returns at once if
 * another operation is running or loading. Otherwise it tracks an analytics event and opens a
 * loading operation. It then awaits GetElectron and, back on the UI context, passes any non-null
 * result to AfterSelectFunction. Exceptions are logged, and EndOperation always closes the
 * operation that was opened.
 */
using AddinAPI;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using DotNetUtils;
using Talvezo.DotNet.WinUtils;
using System;
using System.Drawing;
using System.Resources;
using System.Threading.Tasks;

namespace AddinMenu.MenuHandlers.Reports.Functions
{
    // This handles the click on the Add Function button
    [MenuHandler(Names = new string[] {
        "add_function_ribbon",
        "add_function_menu",
        "add_function_table_menu",
        "add_function_page_preview_menu"
    })]
    public class AddFunction : ManageFunctionsMenu
    {
        public override async Task Do(ICallContext context)
        {
            // This return comes before the try block, so when the handler is busy neither
            // BeginOperation nor EndOperation runs.
            if (IsRunningOrLoading(context, false))
                return;

            try
            {
                // Send analytics
                AnalyticsData data = Analytics(context);
                // Analytics are sent before BeginOperation, so the click is tracked even if
                // loading later fails.
                Ctrl.API.SendTrackAnalytics(data, context.Cts.Token);

                await Ctrl.UI.BeginOperation(true, true, context.Cts,
                    Ctrl.RM.GetString("LoadingData")).ConfigureAwait(false);
                await Ctrl.UI.SynchronizationContext;

                // Passes -1 where EditSelectedFunction passes the selected widget's schema id. A
                // null result ends the command with nothing added.
                WidgetExternalInfo info = await GetElectron(context, -1).ConfigureAwait(false);

                await AddinManager.UiContext.SynchronizationContext;
                if (info != null)
                {
                    await AfterSelectFunction(context, info).ConfigureAwait(false);

                    await AddinManager.UiContext.SynchronizationContext;
                }
            }
            catch (Exception e)
            {
                ExceptionUtils.LogExceptionError(e, nameof(AddFunction) + "->Do", null, true);
            }
            finally
            {
                // Runs after success, after a null result and after a logged exception, closing
                // the operation opened by BeginOperation.
                Ctrl.UI.EndOperation();
            }
        }

        public override Bitmap GetBitmap(ICallContext context)
        {
            return null;
        }

        public override string GetLabel(ICallContext context)
        {
            return Ctrl.RM.GetString("AddFunctionButton");
        }

        protected override AnalyticsData Analytics(ICallContext context)
        {
            return new AnalyticsDataExcel(AnalyticsConstants.ADD_NEW_FUNCTION, context);
        }
    }
}
