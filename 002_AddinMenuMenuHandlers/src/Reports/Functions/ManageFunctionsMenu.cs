/*
 * Opens an external function-management window and applies the user's choice there to the current
 * workbook. Do checks that nothing is already running, sends analytics and awaits GetElectron for
 * the result, then begins a UI operation and branches on the returned command. Selecting adds the
 * function, writes its formula near the active cell and copies it to the clipboard. Unselecting or
 * deleting removes it and refreshes, and editing reloads it from the server before refreshing.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using AddinAPI;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Refresh;
using AddinInterfaces.Models.Widgets;
using DotNetUtils;
using Talvezo.DotNet.WinUtils;
using ExcelExtensions;
using Excel = global::Microsoft.Office.Interop.Excel;

namespace AddinMenu.MenuHandlers.Reports.Functions
{
    /// <summary>
    /// These four command names all route to this handler, so the ribbon, the menus and page
    /// preview behave the same.
    /// </summary>
    [MenuHandler(Names = new[]
    {
        "manage_function_ribbon",
        "manage_function_menu",
        "manage_function_table_menu",
        "manage_function_page_preview_menu"
    })]
    public class ManageFunctionsMenu : FunctionBase
    {
        public override bool IsEnabled(ICallContext context)
        {
            // A split file with restrictions disables the command. Otherwise the base class
            // decides.
            if (AddinManagers.Helpers.SplitFileHelper.IsSplitFileWithRestrictions(context, Ctrl))
                return false;

            return base.IsEnabled(context);
        }

        public override string GetToolTip(ICallContext context)
        {
            // Matches IsEnabled: a restricted split file gets the split-file tooltip in place of
            // the normal one.
            if (AddinManagers.Helpers.SplitFileHelper.IsSplitFileWithRestrictions(context, Ctrl))
                return AddinManagers.Helpers.SplitFileHelper.GetSplitFileTooltip(Ctrl);

            return base.GetToolTip(context);
        }

        public override async Task Do(ICallContext context)
        {
            // This guard sits outside the try, so a rejected call returns without reaching
            // EndOperation in the finally.
            if (IsRunningOrLoading(context, false))
                return;

            try
            {
                try
                {
                    AnalyticsData analyticsData = Analytics(context);
                    Ctrl.API.SendTrackAnalytics(analyticsData, context.Cts.Token);

                    // ConfigureAwait(false) may resume off the UI thread, so the next line
                    // switches back to the add-in UI context.
                    WidgetExternalInfo electronInfo = await GetElectron(context).ConfigureAwait(false);

                    await AddinManager.UiContext.SynchronizationContext;

                    // GetElectron returns null both for no reply and for a ContextId of 0, so
                    // either ends the call here.
                    if (electronInfo == null)
                        return;

                    await Ctrl.UI.BeginOperation(true, true, context.Cts, string.Format(Ctrl.RM.GetString("RefreshParam1"), electronInfo.FunctionName), false, null).ConfigureAwait(false);

                    await Ctrl.UI.SynchronizationContext;

                    // Commands are exact string matches, and any other command value does nothing.
                    if (electronInfo.Command == "selectFunction")
                    {
                        var analyticsDataAdd = new AnalyticsDataExcel(AnalyticsConstants.ADD_NEW_FUNCTION, context);
                        Ctrl.API.SendTrackAnalytics(analyticsDataAdd, context.Cts.Token);

                        await AfterSelectFunction(context, electronInfo).ConfigureAwait(false);

                        await Ctrl.UI.SynchronizationContext;
                    }
                    else if (electronInfo.Command == "unselectFunction" || electronInfo.Command == "deleteFunction")
                    {
                        try
                        {
                            // Param marks this refresh as coming from a removal and turns
                            // AddMissingFunctions off before schemas and data are refreshed.
                            Ctrl.WP.Widgets.For(context).RemoveFunctionById(context, electronInfo.ContextId);

                            context.Param = new RefreshContextParams
                            {
                                RefreshOrigin = "RemovingFunction",
                                AddMissingFunctions = false
                            };

                            await Ctrl.WP.RefreshSchemasAndData(context).ConfigureAwait(false);

                            await Ctrl.UI.SynchronizationContext;
                        }
                        catch (Exception e)
                        {
                            // Removal failures are shown to the user and logged here, so they
                            // never reach the outer catch.
                            Ctrl.Alerts.ErrorMessage($"Error removing function {electronInfo.ContextId}", false);
                            ExceptionUtils.LogExceptionError(e, "Delete function");
                        }
                    }
                    else if (electronInfo.Command == "editFunction")
                    {
                        var analyticsDataExcel = new AnalyticsDataExcel(AnalyticsConstants.EDIT_EXISTING_FUNCTION, context);
                        Ctrl.API.SendTrackAnalytics(analyticsDataExcel, context.Cts.Token);

                        await AfterEditFunction(context, electronInfo.ContextId, electronInfo.FunctionName).ConfigureAwait(false);

                        await AddinManager.UiContext.SynchronizationContext;
                    }

                    electronInfo = null;
                }
                catch (Exception e)
                {
                    // The outer catch only logs and shows no message.
                    ExceptionUtils.LogExceptionError(e, "ManageFunctionsMenu->Do");
                }
            }
            finally
            {
                Ctrl.UI.EndOperation();
            }
        }

        protected async Task AfterSelectFunction(ICallContext context, WidgetExternalInfo externalInfo)
        {
            // A null widget stops here with an alert, before any cell is written or any errors are
            // cleared.
            var widgetForFunction = await Ctrl.FunctionsData.AddOrUpdate(context, externalInfo.ContextId, false, true);
            if (widgetForFunction == null)
            {
                Ctrl.Alerts.ErrorMessage($"Can't create function id {externalInfo.ContextId}", false);
                return;
            }

            // Switches to the UI context before the Excel range and the WinForms clipboard are
            // used, because the clipboard needs an STA thread.
            await AddinManager.UiContext.SynchronizationContext;

            SetCellValueAndCopyToClipboard(context, widgetForFunction);

            //Reset errors
            Ctrl.DataErrorsAPI.ClearAll(context.FilePath);

            await Ctrl.FunctionsData.RefreshData(context, true, true, null);
        }

        protected async Task<WidgetExternalInfo> GetElectron(ICallContext context, int? functionId = null)
        {
            // The ids of functions already added to this file, the optional functionId and the
            // call's cancellation token all go to the external window.
            var function = Ctrl.WP.Widgets.For(context).GetFunctionWidgetsByFileName(context.FilePath, false);
            var electronInfo = await Ctrl.ExternalAppAPI
                                          .GetElectronManageFunctions(function.AddedFunctionWidgetIds,
                                                    functionId,
                                                    context.Cts.Token);

            // A ContextId of 0 is treated the same as a null reply.
            if (electronInfo == null || electronInfo.ContextId == 0)
            {
                LogHelper.Info("ManageFunctionsMenu -> got null or user cancelled.");
                return null;
            }

            return electronInfo;
        }

        /// <summary>
        /// Update the edited function from the server and refresh the data
        /// </summary>
        /// <param name="id">The function id</param>
        protected virtual async Task AfterEditFunction(ICallContext context, int id, string name)
        {
            LogHelper.Info($"Try to edit function -> id={id} name={name}");

            await Ctrl.WP.Widgets.For(context).UpdateFunctionFromServer(context, id).ConfigureAwait(false);

            // Returns to the UI context before the schema and data refresh runs.
            await AddinManager.UiContext.SynchronizationContext;

            await Ctrl.WP.RefreshSchemasAndData(context);
        }

        protected void SetCellValueAndCopyToClipboard(ICallContext context, Widget widget)
        {
            // The cast goes through object because Cell is not typed as an Excel range.
            var cell = (Excel.Range)(object)context.RunningApp.Cell;
            // Builds the formula text from the new data-formula template and the widget's
            // configured name.
            var function = widget.FormulaTemplateEmpty(Ctrl.Functions.DataFormulaNew, widget.Config.WidgetName);

            LogHelper.Info("Setting function for " + cell.TryGetAddress() + " to " + function + ".");

            Clipboard.SetText(function);

            // The formula goes into the next empty column and row from the active cell, not into
            // that cell itself. The clipboard holds the same text.
            cell.NextEmptyColumnAndRow().TrySetFormula((object)function);
        }

        public override Bitmap GetBitmap(ICallContext context)
        {
            // No image is shown for this command.
            return null;
        }

        public override string GetLabel(ICallContext context)
        {
            return Ctrl.RM.GetString("ManageFunctionsButton");
        }

        protected override AnalyticsData Analytics(ICallContext context)
        {
            // Do sends this event before it opens the window, and separate add and edit events
            // follow the user's choice.
            return new AnalyticsDataExcel(AnalyticsConstants.OPEN_FUNCTIONS_MANAGEMENT, context);
        }
    }
}
