/*
 * Runs the Edit Selected Function command from each listed menu name. Do skips the work while
 * another operation is busy, tracks analytics and opens a loading operation. It then takes the
 * first widget under the selection. Metric cells are handed to the GetDataBase handler registered
 * as "get_data_connect". Other widgets send their schema id to GetElectron, and a non-null result
 * updates the label and runs AfterEditFunction. Errors are logged, and the finally block always
 * ends the operation.
 */
using AddinAPI;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Widgets;
using DotNetUtils;
using Talvezo.DotNet.WinUtils;
using System;
using System.Drawing;
using System.Resources;
using System.Threading.Tasks;
using Microsoft.CSharp.RuntimeBinder;

namespace AddinMenu.MenuHandlers.Reports.Functions
{
    // This handles clicks on the Edit Selected Function button
    [MenuHandler(Names = new string[] {
        "edit_selected_function_menu",
        "edit_selected_function_ribbon",
        "edit_selected_function_table_menu",
        "edit_selected_function_page_preview_menu"
    })]
    public class EditSelectedFunction : ManageFunctionsMenu
    {
        public override async Task Do(ICallContext context)
        {
            // Returns before try, so EndOperation is not called for an operation that was never
            // begun.
            if (IsRunningOrLoading(context, false))
                return;

            try
            {
                // send analytics
                AnalyticsData data = Analytics(context);
                Ctrl.API.SendTrackAnalytics(data, context.Cts.Token);

                await Ctrl.UI.BeginOperation(true, true, context.Cts,
                    Ctrl.RM.GetString("LoadingData")).ConfigureAwait(false);
                // Resumes on the UI synchronization context, because ConfigureAwait(false) above
                // lets the continuation run elsewhere.
                await Ctrl.UI.SynchronizationContext;

                // When no widget lies under the selection, nothing is edited, but the finally
                // block still ends the operation.
                WidgetWrap firstWidget = GetFirstWidgetUnderSelection(context, true);

                if (firstWidget != null)
                {
                    // metric cells are edited through the Get Data connect dialog
                    if (IsMetricCell(firstWidget))
                    {
                        // The as-cast gives null if the handler found is not a GetDataBase, and
                        // that case is logged below instead of throwing.
                        var handler = Ctrl.MenuManager.TryGetHandler("get_data_connect") as GetDataBase;

                        if (handler != null)
                            await handler.EditMetric(context, firstWidget).ConfigureAwait(false);
                        else
                            LogHelper.Error("EditSelectedFunction -> the Get Data handler was not found; metric not edited");
                    }
                    else
                    {
                        // SafeSchemaId returns int?, so a widget without a schema id may pass null
                        // to GetElectron.
                        int? schemaId = firstWidget.Widget.SafeSchemaId();
                        WidgetExternalInfo info = await GetElectron(context, schemaId).ConfigureAwait(false);

                        await AddinManager.UiContext.SynchronizationContext;
                        if (info != null)
                        {
                            // Fills the RefreshParam1 format string with the chosen function's
                            // name, so the user sees which function is being refreshed.
                            Ctrl.UI.SetLabelText(string.Format(Ctrl.RM.GetString("RefreshParam1"), info.FunctionName));
                            await AfterEditFunction(context, info.ContextId, info.FunctionName).ConfigureAwait(false);

                            await AddinManager.UiContext.SynchronizationContext;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                DotNetUtils.ExceptionUtils.LogExceptionError(e, "EditSelectedFunction->Do", null, true);
            }
            finally
            {
                Ctrl.UI.EndOperation();
            }
        }


        //------------------
        //-- a cell holds a metric when its widget config marks it as a metric
        internal static bool IsMetricCell(WidgetWrap wrap)
        {
            // The null-conditional chain treats a missing wrap, widget or config as not a metric,
            // and comparing with true turns a null result into false.
            return wrap?.Widget?.Config?.IsMetric() == true;
        }

        public override Bitmap GetBitmap(ICallContext context)
        {
            // Returning null means the button shows no image.
            return null;
        }

        public override string GetLabel(ICallContext context)
        {
            return Ctrl.RM.GetString("EditSelectedFunctionButton");
        }

        protected override AnalyticsData Analytics(ICallContext context)
        {
            // Tracks EDIT_EXISTING_FUNCTION, so edits are counted apart from AddFunction's
            // ADD_NEW_FUNCTION events.
            return new AnalyticsDataExcel(AnalyticsConstants.EDIT_EXISTING_FUNCTION, context);
        }
    }
}
