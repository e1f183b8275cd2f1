/*
 * Drives a drill-down from the selected Excel cells. It finds the widgets behind the selection and
 * settles on one, then highlights its cells, builds drill-down parameters and writes a command for
 * the external Electron app to the commands file. Run is the single entry point and keeps a fixed
 * order: gather cells, pick a widget, check its cells, format them, validate, build, then assemble
 * the command. A failing step returns false. The cell selections gathered at the start are shared
 * state that the formatting and validation steps read. Virtual members let the
 * comparative-analysis subclass change the command, titles, formatting and validation.
 */
using AddinInterfaces;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Electron;
using AddinInterfaces.Models.Filters;
using AddinInterfaces.Models.Functions;
using AddinInterfaces.Models.Widgets;
using Talvezo.DotNet.Utils;
using Talvezo.DotNet.Utils.Extensions;
using Talvezo.DotNet.Utils.Logging;
using ExcelDna.Integration;
using Microsoft.Extensions.Logging;
using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using XlAddinApp;

namespace AddinAPI.CommonTasks
{
    public partial class DrillDownVisualTask : ICommonTask
    {
        /// <summary>
        /// Set on each failure path of Run before it returns false, except when the widget-choice
        /// callback returns null, where it is left unchanged; read it only after a false result.
        /// </summary>
        public string ErrorMessage;
        public Range SelectedCells { get; set; }
        /// <summary>
        /// Name of the workbook-level defined name that DoCellsFormatting creates; the
        /// conditional-format formula refers to it by this same string, so both uses must stay in
        /// step.
        /// </summary>
        public const string CONTROL_NAME_VALUE = "dr_graphical_drilldown";
        private readonly IWidgetDataProvider _wp;
        private readonly IGraphicHighlight _graphicHighlight;
        private readonly ICustomFunctions _customFunctions;
        /// <summary>
        /// Callback asked to pick one widget when the selection spans several; returning null
        /// cancels the task.
        /// </summary>
        private readonly NeedWidget _needWidgetCB;
        /// <summary>
        /// Replaced on every Run with the unique widgets found in the current selection.
        /// </summary>
        public Widgets Widgets { get; private set; } = new Widgets();

        /// <summary>
        /// Virtual so the comparative-analysis subclass can send a different command name and page
        /// titles through the same Run path.
        /// </summary>
        protected virtual string ElectronCommand => "graphicalDrillDown";
        protected virtual string PageTitle => _wp.ElectronRuntimeWindowText;
        protected virtual string PageEditTitle => _wp.ElectronRuntimeWindowText;

        public DrillDownVisualTask(IWidgetDataProvider wp, IGraphicHighlight graphicHighlight, ICustomFunctions customFunctions, IAddinTasks tasks, NeedWidget needWidgetCB)
        {
            _wp = wp;
            _graphicHighlight = graphicHighlight;
            _customFunctions = customFunctions;
            _tasks = tasks;
            _needWidgetCB = needWidgetCB;
        }

        public async Task<bool> Run(ICallContext context)
        {
            // Collects the cells related to the selection across sheets into CellSelections, which
            // DoCellsFormatting and the subclass's IsValid read later in the same run.
            CellSelections = _tasks.GetRelevantCellsAcrossSheets(context, context.RunningApp.App.AsExcelApp(), SelectedCells);
            Widgets = new Widgets(CellSelections.UniqueWidgets);

            if (Widgets.IsNullOrEmpty())
            {
                ErrorMessage = "No functions found for this operation.";
                LogHelper.Info(ErrorMessage);
                return false;
            }

            Widget widget;
            // With several widgets the user chooses through the callback; a null choice ends the
            // run quietly, without setting ErrorMessage.
            if (Widgets.Count > 1)
            {
                widget = _needWidgetCB(Widgets);
                if (widget == null)
                {
                    return false;
                }
            }
            else
            {
                widget = Widgets.FirstWidget();

            }

            if (widget == null)
            {
                ErrorMessage = "Error getting any of the functions.";
                LogHelper.Error(ErrorMessage);
                return false;
            }

            // Null and empty results are checked separately so each gets its own message.
            var cellsForWidget = CellSelections.CellsForWidget(widget);
            if (cellsForWidget == null)
            {
                ErrorMessage = "No cells for widget.";
                LogHelper.Info(ErrorMessage);
                return false;
            }

            if (!cellsForWidget.Any())
            {
                ErrorMessage = "No cells found.";
                LogHelper.Info(ErrorMessage);
                return false;
            }


            // Formatting runs before validation and parameter building, so the highlight is
            // applied even when a later step returns false.
            DoCellsFormatting(context, cellsForWidget);

            var buildParams = new BuildDrillDownParams(widget, _customFunctions)
            {
                Cells = cellsForWidget.ToList(),
            };
             
            var (isValid, errorMessage) = IsValid(context, buildParams);
            if (!isValid)
            {
                ErrorMessage = errorMessage;
                return false;
            }
            LogHelper.Info("Start running task");

            // Blocks on the build step's result; a false result stops the task before any command
            // is written.
            if (!buildParams.Run(context).Result)
            {
                ErrorMessage = "Run task failed.";
                LogHelper.Warn(ErrorMessage);
                return false;
            }

            // Each command gets a fresh GUID, and CellRange joins the cell addresses with commas,
            // so cells at X and Y give "X,Y". DimensionFilters and WidgetFilters use the
            // drill-down dimensions computed by the build step, which is why this follows
            // buildParams.Run.
            var command = new DrillDownGraphical(Guid.NewGuid().ToString())
            {
                CellRange = String.Join(",", cellsForWidget.Select(k => k.TryGetAddress())),
                WidgetOrFunctionId = ((WidgetBaseInfo)widget).SchemaId,
                PageTitle = PageTitle,
                PageEditTitle = PageEditTitle,
                TemplateId = widget.TemplateIdOrZero,
                WidgetFilters = widget.CustomWidgetFilters.ToServerFilterObject(buildParams.DrillDownDimensions, true),
                GlobalFilters = _wp.GetMergedGlobalFilters(context.RunningApp.File, widget.TemplateIdOrZero, null).ToServerGlobalFilterObject(),
                DimensionFilters = buildParams.DrillDownDimensions.Select(item => new ModelExtensions.SrvModelMultiValues(item.Field, item.SourceValue, item.Name)).ToList()
            };

            // The aggregation type comes only from the first test query; with no test queries, or
            // a null first value, AggType is left unset.
            if (!buildParams.TestQueries.IsNullOrEmpty())
            {
                var firstTestQuery = buildParams.TestQueries.First().Value;
                if (firstTestQuery != null)
                {
                    command.AggType = firstTestQuery.AggType;

                }
            }

            // Hands the command to the external app by writing it to the commands file under the
            // command name, which differs between this class and its subclass.
            AddinUtils.WriteCommandToCommandsFile(ElectronCommand, command, false);
            return true;
        }

        protected virtual void DoCellsFormatting(ICallContext context, IList<Range> cellsForWidget)
        {
            // Highlight registration uses the addresses stored for the first widget in
            // CellSelections, while the conditional formats below use the cells passed in.
            var addresses = CellSelections.AddressesForFirstWidget;
            _graphicHighlight.AddCellsForGraphicalHighlight(context.RunningApp.File, context.RunningApp.Sh.AsWorksheet().Name, addresses);

            try
            {
                // The defined name holds a call to the highlight function with the quoted file
                // name, the quoted sheet name and the address of the cell being evaluated, so each
                // formatted cell asks about itself.
                var formula = $"={_customFunctions.IsGraphicalHighlightFunction}({context.RunningApp.File.AddQuotes()},{context.RunningApp.Sh.AsWorksheet().Name.AddQuotes()}, CELL(\"address\",A1))";
                LogHelper.Info($"Update {CONTROL_NAME_VALUE} with {formula}");
                context.RunningApp.Document.AsWorkbook().AddOrUpdateNamedValue(CONTROL_NAME_VALUE, formula);

                foreach (var k in cellsForWidget)
                {
                    LogHelper.Info($"Adding for {k.TryGetAddress()}");

                    // Each cell gets an expression condition that is true when the defined name
                    // evaluates true for that cell.
                    dynamic formatCondition = k.FormatConditions.Add(Type: XlFormatConditionType.xlExpression, Operator: XlFormatConditionOperator.xlEqual, Formula1: $"={CONTROL_NAME_VALUE}");

                    // Set the interior color to a light red (soft coral)
                    formatCondition.Interior.Color = System.Drawing.ColorTranslator.ToOle(Color.FromArgb(255, 212, 204));
                }
            }
            catch (Exception ex)
            {
                // Failures here are only logged as a warning; Run carries on as if formatting
                // succeeded.
                ex.LogExceptionWarn("Error Graphical drill down");
            }
        }

        /// <summary>
        /// The base version accepts every selection; overrides reject one by returning false with a
        /// message, which Run copies into ErrorMessage.
        /// </summary>
        protected virtual Tuple<bool,string> IsValid(ICallContext context, BuildDrillDownParams buildParams)
        {
            return new Tuple<bool, string>(true, null);
        }
    }

    /// <summary>
    /// Reuses the whole drill-down flow but sends the comparativeAnalysis command with its own
    /// titles, applies no cell highlighting and rejects mixed aggregations.
    /// </summary>
    public class DrillDownComparativeAnalysisTask : DrillDownVisualTask
    {
        public DrillDownComparativeAnalysisTask(IWidgetDataProvider wp, IGraphicHighlight graphicHighlight, ICustomFunctions customFunctions, IAddinTasks tasks, NeedWidget needWidgetCB) : base(wp, graphicHighlight, customFunctions, tasks, needWidgetCB)
        {
        }

        protected override string ElectronCommand => "comparativeAnalysis";
        protected override string PageTitle=> "Comparative Analysis | TalveZo";
        protected override string PageEditTitle=> "Comparative Analysis Edit | TalveZo";

        protected override void DoCellsFormatting(ICallContext context, IList<Range> cellsForWidget)
        {
           //do nothing
        }

        protected override Tuple<bool, string> IsValid(ICallContext context, BuildDrillDownParams buildParams)
        {
            // Valid when AggregationsCount is 0 or 1; a count of 2 or more fails with the message
            // below.
            var bValid = CellSelections.AggregationsCount <= 1;
            string errorMessage = null;
            if (!bValid)
            {
                errorMessage = "You’ve selected different types of aggregation. Please change your selection";
            }
            return new Tuple<bool, string>(bValid, errorMessage);
        }
    }
}
