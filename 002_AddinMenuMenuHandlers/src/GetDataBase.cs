/*
 * Opens the add-in's builder window from an Excel cell and writes whatever the builder returns
 * back into the workbook. The menu entry and the formula-builder chooser both go through
 * OpenIntoActiveCell. It confirms overwriting an occupied cell, shows a busy indicator, builds a
 * BuilderModel and awaits the builder. EditMetric reopens the builder on a cell whose formula is
 * exactly one metric call, seeding it with that call. Every non-null reply reaches
 * HandleBuilderResult, which picks the function, metric, table or report path from the reply's
 * Command string. After awaiting outside work, the code returns to the UI synchronization context
 * before it touches Excel again.
 */
using AddinInterfaces;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Interfaces.Reports;
using AddinInterfaces.Models.Electron;
using AddinInterfaces.Models.Functions;
using AddinInterfaces.Models.Widgets;
using AddinAPI;
using AddinMenu.Properties;
using DotNetUtils;
using Talvezo.DotNet.WinUtils;
using Talvezo.DotNet.WinUtils.WinForms;
using ExcelExtensions;
using ExcelExtensions.FeatureFlags;
using Microsoft.Office.Interop.Excel;
using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;

namespace AddinMenu.MenuHandlers
{
    /// <summary>
    /// Handlers for the Widget menu Connect button - opens the WebView window with the Builder 
    /// </summary>
    [MenuHandler(Names = new[] { ConnectHandlerName })]
    public class GetDataBase : MenuHandlerBase
    {
        // The MenuHandler attribute registers this string, so the menu routes the Connect button
        // to this class by it.
        public const string ConnectHandlerName = "get_data_connect";

        // Shown for every refused metric write: the cell's formula can't be read, the builder sent
        // more than one metric call, the edited cell changed, or no token came back.
        private const string MetricWriteRefusedMessage = "The metric formula couldn't be added to the cell. Select the cell and try again.";

        // Shown by EditMetric when the metric sits inside a larger formula.
        private const string MetricEditOnlyWholeMessage = "This cell combines a metric with other formulas, so it can't be edited in the formula builder. Edit it in the formula bar instead.";

        public override async Task Do(ICallContext context)
        {
            // The menu entry opens GetDataBuilder and only logs failures; the user sees no alert.
            await OpenIntoActiveCell(context, Ctrl.ExternalAppAPI.GetDataBuilder, "Do", alertOnFailure: false);
        }

        /// <summary>
        /// The formula builder (functions and metrics) on the active cell; failures are shown to the user.
        /// </summary>
        public Task OpenFormulaBuilderChooser(ICallContext context)
        {
            // Unlike Do, this entry opens the formula builder and shows failures to the user.
            return OpenIntoActiveCell(context, Ctrl.ExternalAppAPI.OpenFormulaBuilder, nameof(OpenFormulaBuilderChooser), alertOnFailure: true);
        }

        /// <summary>
        /// Shared open flow: confirms overwriting an occupied active cell, opens the builder,
        /// returns to the UI context and routes the result into the active cell.
        /// <paramref name="caller"/> names the entry point in the logs.
        /// </summary>
        private async Task OpenIntoActiveCell(ICallContext context, Func<BuilderModel, CancellationToken, Task<DataBuilder>> open, string caller, bool alertOnFailure)
        {
            try
            {
                LogHelper.Debug($"Start -> GetDataBase.{caller}");
                // The cell is captured before the builder opens, so the reply is written into this
                // cell even if the selection moves meanwhile.
                var cell = context.RunningApp.Cell.AsRange();

                // Declining the overwrite returns before the busy indicator or the builder is
                // opened.
                if (!ConfirmOverwrite(context, cell))
                {
                    return;
                }

                // ConfigureAwait(false) can resume off the UI thread, so the next line switches
                // back before the model reads the date picker and the Excel window.
                await Ctrl.UI.BeginOperation(true, true, context.Cts, Ctrl.RM.GetString("LoadingData")).ConfigureAwait(false);

                await Ctrl.UI.SynchronizationContext;

                var model = NewBuilderModel(context);

                // This await can last as long as the user keeps the builder open; the context's
                // token cancels it. A null reply means there is nothing to write.
                var res = await open(model, context.Cts.Token);

                // Return to the UI context, because the reply is written into Excel cells.
                await Ctrl.UI.SynchronizationContext;

                if (res != null)
                {
                    await HandleBuilderResult(context, res, cell);
                }

                LogHelper.Debug($"End -> GetDataBase.{caller}");
            }
            catch (Exception ex)
            {
                // The caller name tags the log. Only the chooser entry, with alertOnFailure set,
                // also shows the message.
                ExceptionUtils.LogExceptionError(ex, $"GetDataBase -> {caller}");
                if (alertOnFailure)
                {
                    Ctrl.Alerts.ErrorMessage(ex.Message);
                }
            }
            finally
            {
                // Runs on every exit, exceptions included, so the busy indicator is closed.
                Ctrl.UI.EndOperation();
            }
        }

        /// <summary>
        /// Writing into an occupied cell wipes its content, so confirm before overwriting.
        /// False cancels the open; an empty or missing cell returns true.
        /// </summary>
        private bool ConfirmOverwrite(ICallContext context, Range cell)
        {
            // An empty cell has an empty Formula, and a null cell gives null through ?., so both
            // skip the prompt and return true.
            if (!string.IsNullOrEmpty(cell?.Formula))
            {
                // Records the occupied-cell analytics event before the warning is shown.
                Ctrl.API.SendTrackAnalytics(new AnalyticsDataExcel(AnalyticsConstants.MESSAGE_OCCUPIED_CELL, context), context.Cts.Token);

                string message = Ctrl.RM.GetString("GetDataMessage");
                string okText = Ctrl.RM.GetString("GetDataOkBtn");
                string cancelText = Ctrl.RM.GetString("GetDataCancelBtn");

                // The warning's answer is returned as it stands; true lets the open continue.
                return Ctrl.Alerts.WarnMessage(message, true, okText, cancelText);
            }

            return true;
        }

        /// <summary>
        /// Reopens the formula builder to edit an existing metric.
        /// Opens only for a cell whose formula is exactly one metric call - a metric combined with
        /// other formulas can't be round-tripped through the builder. The builder is handed the saved
        /// call's arguments, and the edited formula is passed on so a confirmed insert replaces the
        /// call and leaves the cell's formatting as it is.
        /// </summary>
        public async Task EditMetric(ICallContext context, WidgetWrap wrap)
        {
            // With the metrics flag off, the edit is only logged; the user gets no alert.
            if (!MetricFeatureFlags.IsExcelFunctionsEnabled)
            {
                LogHelper.Info($"{nameof(EditMetric)} -> the metrics flag is off; metric id={wrap.Widget.SchemaId} not opened");
                return;
            }

            // A null formula is treated as unreadable and refused with the write-refused message.
            string previousFormula = wrap.Cell.TryGetFormula();

            if (previousFormula == null)
            {
                LogHelper.Info($"{nameof(EditMetric)} -> the cell's formula could not be read; metric id={wrap.Widget.SchemaId} not opened");
                Ctrl.Alerts.WarnMessage(MetricWriteRefusedMessage);
                return;
            }

            // The builder can only round-trip one bare metric call, so any surrounding formula
            // stops the edit here.
            if (!MetricFunctions.IsSingleMetricCall(previousFormula))
            {
                LogHelper.Info($"{nameof(EditMetric)} -> metric id={wrap.Widget.SchemaId} is part of a larger formula; not opened");
                Ctrl.Alerts.WarnMessage(MetricEditOnlyWholeMessage);
                return;
            }

            var model = NewBuilderModel(context);

            // Seeds the model with the metric id and the saved formula, so the builder opens on
            // the existing call's arguments.
            MetricEditPayload.Apply(model, wrap.Widget.SchemaId, previousFormula);

            LogHelper.Info($"{nameof(EditMetric)} -> opening the builder on metric id={wrap.Widget.SchemaId}");

            // This path shows no busy indicator, and an exception from the builder is not caught
            // here.
            var res = await Ctrl.ExternalAppAPI.OpenFormulaBuilder(model, context.Cts.Token);

            await Ctrl.UI.SynchronizationContext;

            if (res != null)
            {
                // previousFormula is passed on as editedFormula, so HandleMetric can check the
                // cell is unchanged and leave its formatting alone.
                await HandleBuilderResult(context, res, wrap.Cell, previousFormula);
            }
        }

        private BuilderModel NewBuilderModel(ICallContext context)
        {
            // Stays null when there is no date picker value, and the builder is then given no
            // date.
            long? datePickerDate = null;

            if (Ctrl.DatePickerManager.IsDatePickerValueExists(context))
            {
                datePickerDate = Ctrl.DatePickerManager.GetDatePickerValueAsUnixTimestampLong(context);
            }

            // A new Guid per model gives each builder opening its own id, and FlowSessionId ties
            // it to the analytics session.
            var model = new BuilderModel(Guid.NewGuid().ToString(), datePickerDate, context.File)
            {
                FlowSessionId = Ctrl.API.AnalyticsSessionId
            };

            // Both the open and the edit flows get the host-support fields here, before EditMetric
            // adds its own payload.
            MetricEditPayload.ApplyHostSupport(model);

            // Null when the window can't be read, and the builder then centres itself.
            model.HostWindowRect = ExcelWindowRect(context);

            return model;
        }

        /// <summary>
        /// The Excel window's on-screen bounds, handed to the builder. Null when the window can't be read,
        /// in which case the builder centres on the screen.
        /// </summary>
        private static HostWindowRect ExcelWindowRect(ICallContext context)
        {
            try
            {
                // A missing RunningApp or window gives null without an exception.
                var hostWindow = context.RunningApp?.ActiveWin32Window();

                return hostWindow == null ? null : HostWindowRectReader.Read(hostWindow.Handle);
            }
            catch (Exception ex)
            {
                // Logged as a warning because the builder still opens without the window bounds.
                ExceptionUtils.LogExceptionWarn(ex, $"{nameof(GetDataBase)} -> could not read the Excel window; the builder centres on the screen");
                return null;
            }
        }

        #region Private Methods

        // editedFormula is null for a new write; for an edit it holds the formula the cell had
        // when EditMetric opened the builder.
        private async Task HandleBuilderResult(ICallContext context, DataBuilder res, Range cell, string editedFormula = null)
        {
            // A built formula goes to the metric or the function path depending on IsMetric; a
            // reply with an unknown Command does nothing.
            if (res.Command == "sendBuildedFormula")
            {
                if (res.IsMetric)
                {
                    await HandleMetric(context, res, cell, editedFormula);
                }
                else
                {
                    await HandleFunction(context, res, cell);
                }
            }
            else if (res.Command == "editTable")
            {
                await HandleTables(context, res);
            }
            else if (res.Command == "aiTableToNewTab")
            {
                // Without the ai_table_to_new_tab feature flag, this reply is dropped without any
                // message.
                if (Ctrl.AddinManager.HasFeatureFlag("ai_table_to_new_tab"))
                {
                    await HandleTables(context, res);
                }
            }
            else if (res.Command == "exportReportBuilder")
            {
                // The cast gives null both when no handler is registered under this name and when
                // the handler is not an IReportMenuHandler.
                var reportMenuHandler = Ctrl.MenuManager.TryGetHandler("report_builder_ribbon") as IReportMenuHandler;

                if (reportMenuHandler == null)
                {
                    LogHelper.Error(GetType().Name + ".Do - Handler for report builder connect was not found!");
                    return;
                }

                // The report id comes from the reply's ReportId, and the generated id from its
                // __Id.
                var info = new AddinInterfaces.Models.Reports.ReportExternalInfo
                {
                    ReportId = res.ReportId,
                    GeneratedReportId = res.__Id
                };

                await reportMenuHandler.TryAddReport(context, info);
            }
        }

        /// <summary>
        /// Writes a finished non-metric builder formula into the cell through the function write path.
        /// </summary>
        private async Task HandleFunction(ICallContext context, DataBuilder res, Range cell)
        {
            // Zero is the invalid-id marker. For example, a FunctionId that yields 0 is logged and
            // nothing is written.
            int schemaId = res.FunctionId.ToIntOrZero();

            if (schemaId == 0)
            {
                LogHelper.Error($"GetDataBase -> Command -> Function id error. FunctionId: {res.FunctionId}.");
                return;
            }

            // A null widget means the function couldn't be added, and the generic failure warning
            // is shown instead.
            var funcWidget = await Ctrl.FunctionsData.AddOrUpdate(context, schemaId, false, true);

            await Ctrl.UI.SynchronizationContext;

            if (funcWidget != null)
            {
                LogHelper.Info($"GetDataBase -> RESULT_BUILDED_FORMULA -> Setting function for {cell.TryGetAddress()} to {res.Formula}.");

                // A null format leaves the cell's formatting as it is; the formula is also copied
                // to the clipboard.
                await FormulaWrite.WriteAndRefresh(Ctrl, context, cell, res.Formula,
                    FormulaWriteOptions.CopyToClipboard, null, nameof(HandleFunction));
            }
            else
            {
                Ctrl.Alerts.WarnMessage(Ctrl.RM.GetString("FailedToAddGenericTable"));
            }
        }

        /// <summary>
        /// Re-checks a metric formula on the builder's reply: a reopened builder can still hold a
        /// multi-metric formula, and the cell may have changed while it was open. Both refused
        /// cases alert the user.
        /// </summary>
        private async Task HandleMetric(ICallContext context, DataBuilder res, Range cell, string editedFormula)
        {
            // A metric reply is dropped when the flag is off, even if the builder sent one.
            if (!MetricFeatureFlags.IsExcelFunctionsEnabled)
            {
                LogHelper.Info($"{nameof(GetDataBase)} -> {nameof(HandleMetric)} -> metric reply with the metrics flag off; ignored");
                return;
            }

            // The reply's __Id is the metric id, and zero or negative ids are rejected.
            int metricId = res.__Id;

            if (metricId <= 0)
            {
                LogHelper.Error($"{nameof(GetDataBase)} -> {nameof(HandleMetric)} -> metric id error. Id: {metricId}.");
                return;
            }

            // Re-checked even for a new write, because the builder is the source of this formula.
            if (!MetricFunctions.IsSingleMetricCall(res.Formula))
            {
                LogHelper.Info($"{nameof(GetDataBase)} -> {nameof(HandleMetric)} -> metric {metricId}: the builder's formula is not a single metric call; not written");
                Ctrl.Alerts.WarnMessage(MetricWriteRefusedMessage);
                return;
            }

            // Only edits are compared. If the user typed over the cell while the builder was open,
            // the formulas differ and the write is refused.
            if (editedFormula != null && cell.TryGetFormula() != editedFormula)
            {
                LogHelper.Info($"{nameof(GetDataBase)} -> {nameof(HandleMetric)} -> metric {metricId}: the edited cell changed while the builder was open; not written");
                Ctrl.Alerts.WarnMessage(MetricWriteRefusedMessage);
                return;
            }

            // The result carries Success, Refusal, Message, Token and NumberFormat, and later
            // steps use each of them.
            var result = await Ctrl.FunctionsData.AddOrUpdateMetric(context, metricId);

            await Ctrl.UI.SynchronizationContext;

            // A refusal shows the result's own message, not the shared write-refused text.
            if (!result.Success)
            {
                LogHelper.Info($"{nameof(GetDataBase)} -> {nameof(HandleMetric)} -> metric {metricId} not added ({result.Refusal})");
                Ctrl.Alerts.WarnMessage(result.Message);
                return;
            }

            // The formula is rewritten under the returned token; if that fails, nothing is
            // written.
            if (!MetricFunctions.TryWithToken(res.Formula, result.Token, out string formula))
            {
                LogHelper.Info($"{nameof(GetDataBase)} -> {nameof(HandleMetric)} -> metric {metricId}: no token to write the formula under; not written");
                Ctrl.Alerts.WarnMessage(MetricWriteRefusedMessage);
                return;
            }

            // The first write formats the cell from the metric's created number format; an edit
            // leaves the formatting as it is.
            string cellFormat = editedFormula == null ? result.NumberFormat : null;

            // The log records whether a number format is applied, which is true only for a first
            // write.
            LogHelper.Info($"{nameof(GetDataBase)} -> {nameof(HandleMetric)} -> setting metric {metricId} for {cell.TryGetAddress()} (format applied: {cellFormat != null}).");

            // Unlike the function path, the metric write also clears data errors.
            await FormulaWrite.WriteAndRefresh(Ctrl, context, cell, formula,
                FormulaWriteOptions.CopyToClipboard | FormulaWriteOptions.ClearDataErrors, cellFormat,
                nameof(HandleMetric));
        }

        private async Task HandleTables(ICallContext context, DataBuilder builder)
        {
            // The table id comes from ContextId, and zero is rejected.
            int tableId = builder.ContextId;

            if (tableId == 0)
            {
                LogHelper.Error($"{nameof(GetDataBase)} -> {builder.Command} -> TableId: {builder.ContextId}.");
                return;
            }

            // This can resume off the UI thread, so the next line returns to the context's UI
            // synchronization context before the workbook is used.
            var tableWidget = await Ctrl.TablesData.AddOrUpdate(context, tableId, true, false).ConfigureAwait(false);

            await context.UI.SynchronizationContext;

            if (tableWidget != null)
            {
                // There are three outcomes: a last error gives the large-table warning, empty data
                // gives the empty-table warning, and anything else is drawn.
                if (tableWidget.HasLastError)
                {
                    Ctrl.Alerts.WarnMessage(Ctrl.RM.GetString("FailedToAddLargeTable"));
                }
                else if (tableWidget.WidgetDataForTable != null && tableWidget.WidgetDataForTable.IsEmpty)
                {
                    Ctrl.Alerts.WarnMessage(Ctrl.RM.GetString("FailedToAddEmptyTable"));
                }
                else
                {
                    var book = context.RunningApp.Document.AsWorkbook();

                    // Creates and selects the next free sheet named from the "Table" base, so the
                    // active cell read next lies on that new sheet.
                    var ws = book.GetOrCreateAndSelectSheet(book.Worksheets.GetNextSheetName("Table", true));

                    var ac = Ctrl.WP.ActiveCell;

                    // The table is drawn on the new sheet at its active cell.
                    Ctrl.Draw.Draw(context, tableWidget, ws.Name, ac.TryGetAddress());
                }
            }
            else
            {
                Ctrl.Alerts.WarnMessage(Ctrl.RM.GetString("FailedToAddGenericTable"));
            }
        }

        #endregion

        public override Bitmap GetBitmap(ICallContext context)
        {
            return Resources.GetData_connect_48x48;
        }

        public override string GetLabel(ICallContext context)
        {
            return Ctrl.RM.GetString("GetDataButton");
        }

        public override bool IsEnabled(ICallContext context)
        {
            // The button is enabled in every context.
            return true;
        }

        // Falls back to the GET_DATA_OPEN event when the base class supplies no analytics data.
        protected override AnalyticsData Analytics(ICallContext context) => base.Analytics(context) ?? new AnalyticsDataExcel(AnalyticsConstants.GET_DATA_OPEN, context);
    }
}
