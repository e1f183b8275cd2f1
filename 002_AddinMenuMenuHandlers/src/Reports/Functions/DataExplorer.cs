/*
 * Handles the Data Explorer ribbon and menu entries by opening a formula builder or, as a
 * fallback, the explorer from the base flow. With the Excel functions feature flag off, or when no
 * Get Data handler of the right type is found, the request goes to the base flow, which calls
 * GetModel and then DoElectron. Otherwise analytics are sent, and if the active cell lies in a
 * drawn table or a drawn non-function, non-metric widget, a warning is shown instead of the
 * chooser. GetModel prefills the model from the first widget found under the selection and leaves
 * those fields null when there is none.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using AddinAPI;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Filters;
using AddinInterfaces.Models.Widgets;
using AddinUI;
using Talvezo.DotNet.ServerModels;
using DotNetUtils;
using Talvezo.DotNet.WinUtils;
using ExcelExtensions;
using ExcelExtensions.FeatureFlags;
using Microsoft.Office.Interop.Excel;
using ElectronModel = AddinInterfaces.Models.Electron.ElectronModel;
using FunctionParams = AddinInterfaces.Models.Electron.FunctionParams;
using FunctionAlias = AddinInterfaces.Models.Electron.FunctionAlias;
using FunctionAliases = AddinInterfaces.Models.Electron.FunctionAliases;
using System.Windows.Forms;

// ReSharper disable once CheckNamespace
namespace AddinMenu.MenuHandlers.Reports.Functions
{
    /// <summary>
    /// All four names map to this one handler, so the ribbon button and each context menu behave
    /// the same.
    /// </summary>
    [MenuHandler(Names = new String[] { 
        "data_explorer_ribbon",
        "data_explorer_menu",
        "data_explorer_table_menu",
        "data_explorer_page_preview_menu" })]
    public class DataExplorer : DataExplorerBase
    {
        public override System.Drawing.Bitmap GetBitmap(AddinInterfaces.Interfaces.ICallContext context)
        {
            // No picture by design
            return null;
        }

        public override string GetLabel(AddinInterfaces.Interfaces.ICallContext context)
        {
            // The label text comes from the resource key "DataExplorerButton", so it follows the
            // resource manager's culture.
            return Ctrl.RM.GetString("DataExplorerButton");
        }

        public async override Task Do(AddinInterfaces.Interfaces.ICallContext context)
        {
            // With the flag off, every request takes the base explorer flow and none of the checks
            // below run.
            if (!MetricFeatureFlags.IsExcelFunctionsEnabled)
            {
                await base.Do(context).ConfigureAwait(false);
                return;
            }
            if (IsRunningOrLoading(context, false))
                return;
            // The as cast yields null when the handler is not a GetDataBase, which is then handled
            // the same way as a missing handler.
            var getData = Ctrl.MenuManager.TryGetHandler("get_data_connect") as GetDataBase;
            if (getData == null)
            {
                LogHelper.Error("DataExplorer -> the Get Data handler was not found; opening the explorer instead");
                await base.Do(context).ConfigureAwait(false);
                return;
            }

            // Analytics are sent before the drawn-output check, so an attempt that is refused is
            // still tracked.
            SendTrackAnalytics(context, AnalyticsConstants.FORMULA_BUILDER);

            if (IsInsideDrawnOutput(context))
            {
                LogHelper.Info("DataExplorer -> the active cell is inside drawn output; the builder was not opened");
                Ctrl.Alerts.WarnMessage(InsideDrawnOutputMessage);
                return;
            }

            await getData.OpenFormulaBuilderChooser(context).ConfigureAwait(false);
        }

        public const string InsideDrawnOutputMessage =
            "This cell is part of a table or report drawn by Talvezo. Select a cell outside it to build a formula.";

        private bool IsInsideDrawnOutput(AddinInterfaces.Interfaces.ICallContext context)
        {
            var activeCell = context.RunningApp.Cell.AsRange();
            // With no active cell there is nothing drawn to overlap, so the builder may open.
            if (activeCell == null) return false;

            if (IsInsideDrawnTable(activeCell))
                return true;

            // Widget wraps other than function and metric wraps count as drawn output.
            var currentWidgets = Ctrl.AddinTasks.GetCurrentWidgets(context.FilePath, activeCell, 10, false);
            var widgets = currentWidgets?.WidgetsWrap;
            // Wraps with a null Widget are ignored; for example, a cell covered only by a function
            // wrap and a metric wrap gives false, while any other kind of wrap with a widget gives
            // true.
            return widgets != null && widgets.Any(w => w.Widget != null
                && !w.Widget.Kind.IsFunction()
                && !w.Widget.Kind.IsMetric());
        }

        private static bool IsInsideDrawnTable(Microsoft.Office.Interop.Excel.Range cell)
        {
            // ListObject is null when the cell is outside every Excel table, so no COM release is
            // needed on that path.
            var listObject = cell.ListObject;
            if (listObject == null) return false;
            try
            {
                var name = listObject.Name ?? string.Empty;
                // A table counts as drawn only when its name yields a non-blank widget key, so
                // tables with other names do not block the builder.
                return !WidgetBaseInfo.TryGetKeyFromListName(name).IsNullOrWhiteSpace();
            }
            finally
            {
                // Releases the table's COM reference even if the key lookup throws; the cell
                // itself is left to the caller.
                MarshalHelpers.ReleaseComObject(listObject);
            }
        }

        protected override Task<bool> DoElectron(ICallContext context, AddinInterfaces.Models.Electron.DataExplorerModel model)
        {
            // A null model comes from a cancelled GetModel, and returning false skips both
            // analytics and the explorer call.
            if (model == null)
            {
                return Task.FromResult(false);
            }
            SendTrackAnalytics(context, AnalyticsConstants.FORMULA_BUILDER);
            Ctrl.ExternalAppAPI.GetDataExplorer(model);
            return Task.FromResult(true);
        }

        protected override AddinInterfaces.Models.Electron.DataExplorerModel GetModel(ICallContext context, Microsoft.Office.Interop.Excel.Range selectedCells)
        {
            // The gathered selections supply the unique widgets that decide whether the model is
            // prefilled.
            var cellSelections = Ctrl.AddinTasks.GetRelevantCellsAcrossSheets(context,
                context.RunningApp.App.AsExcelApp(), selectedCells, 1, true, false);
            // Checking cancellation after the slow gather means a cancelled operation builds no
            // model at all.
            if (context.Cts.IsCancellationRequested)
            {
                LogHelper.Info("The request was cancelled.");
                return null;
            }
            AddinAPI.CommonTasks.BuildDrillDownParams buildDrillDownParams = null;

            int? functionId = null;
            string functionAlias = null;
            object globalFiltersList = null;
            object functionFilters = null;
            var uniqueWidgets = cellSelections.UniqueWidgets;
            if (!uniqueWidgets.IsNullOrEmpty())
            {
                LogHelper.Info("No widget found for drilldown, continue to insert mode");
                // Only the first unique widget is used, and any other widgets under the selection
                // are ignored.
                var widget = uniqueWidgets[0];
                buildDrillDownParams = new AddinAPI.CommonTasks.BuildDrillDownParams(widget, Ctrl.Functions)
                {
                    Cells = cellSelections.CellsForWidget(widget).ToList()
                };

                // A false result only logs a warning: the widget's id, alias and filters are still
                // copied, and DrillDownDimensions still feed Params.
                if (!buildDrillDownParams.Run(context).Result)
                {
                    LogHelper.Warn("No valid cells found for drill down.\r\nDrill down is available on " +
                                   Ctrl.Functions.DataFormulaNew + " formulas or SUM formulas referencing to " +
                                   Ctrl.Functions.DataFormulaNew + " formulas.");
                }

                functionId = widget.SafeSchemaId();
                functionAlias = widget.Config.WidgetName;
                globalFiltersList = Ctrl.WP.GetMergedGlobalFilters(widget.FilePath, widget.TemplateIdOrZero).ToServerGlobalFilterObject();
                functionFilters = widget.CustomWidgetFilters.ToServerFilterObject(null, true);
            }

            // Each model gets a new GUID. With no widget, every widget-derived field, Params and
            // FunctionAliases stay null, so only FilePath and Separator are set.
            return new AddinInterfaces.Models.Electron.DataExplorerModel(Guid.NewGuid().ToString(), false)
            {
                FilePath = context.FilePath,
                FunctionId = functionId,
                Params = buildDrillDownParams == null ? null : new FunctionParams(buildDrillDownParams.DrillDownDimensions),
                FunctionAliases = buildDrillDownParams == null ? null : new FunctionAliases { new FunctionAlias { Id = functionId, Alias = functionAlias } },
                GlobalFiltersList = globalFiltersList,
                FunctionFilters = functionFilters,
                Separator = ExcelExtensions.ExcelExtensions.GetFunctionsSeparator()
            };
        }
    }
}
