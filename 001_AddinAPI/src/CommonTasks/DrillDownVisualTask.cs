/*
 * Runs a graphical drill-down from an Excel selection and hands the result to an external app
 * through the commands file. Run collects the widget-calling cells across sheets and picks one
 * widget, asking the NeedWidget callback when there are several. It then highlights that widget's
 * cells, validates, builds the drill-down query, and fills a DrillDownGraphical record with
 * addresses, filters and aggregation type. DoCellsFormatting, IsValid and RunExternalApp are
 * virtual steps called in that fixed order, and they can read CellSelections, which Run sets
 * first.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Electron;
using AddinInterfaces.Models.Functions;
using AddinInterfaces.Models.Widgets;
using DotNetUtils;
using ExcelExtensions;
using Microsoft.Office.Interop.Excel;
using Range = Microsoft.Office.Interop.Excel.Range;

namespace AddinAPI.CommonTasks
{
    public partial class DrillDownVisualTask : ICommonTask
    {
        /// <summary>
        /// Workbook-level name that the conditional-format rules reference; DoCellsFormatting
        /// writes the highlight formula into it.
        /// </summary>
        public const string CONTROL_NAME_VALUE = "dr_graphical_drilldown";
        private readonly IWidgetDataProvider _wp;
        private readonly IGraphicHighlight _graphicHighlight;
        private readonly ICustomFunctions _customFunctions;
        private readonly NeedWidget _needWidgetCB;
        private readonly IAddinTasks _tasks;
        private readonly INameRangesManager _NameRangesManager;

        /// <summary>
        /// The selection's cells that call widgets, set by Run; the subclasses' checks read it.
        /// </summary>
        protected CellSelections CellSelections { get; private set; }

        /// <summary>
        /// Set only on Run's failure paths and not cleared when Run starts. The widget-picker
        /// cancel path returns false without setting it.
        /// </summary>
        public string ErrorMessage;

        /// <summary>
        /// The cells selected.
        /// </summary>
        public Range SelectedCells { get; set; }

        protected virtual string ElectronCommand => "graphicalDrillDown";
        protected virtual string PageTitle => _wp.ElectronRuntimeWindowText;
        protected virtual string PageEditTitle => _wp.ElectronRuntimeWindowText;

        /// <summary>
        /// Starts empty and is replaced on each Run with the selection's unique widgets.
        /// </summary>
        public Widgets Widgets { get; private set; } = new Widgets();

        public DrillDownVisualTask(IWidgetDataProvider wp, IGraphicHighlight graphicHighlight, ICustomFunctions customFunctions, IAddinTasks tasks, INameRangesManager NameRangesManager, NeedWidget needWidgetCB)
        {
            _wp = wp;
            _graphicHighlight = graphicHighlight;
            _customFunctions = customFunctions;
            _tasks = tasks;
            _needWidgetCB = needWidgetCB;
            _NameRangesManager = NameRangesManager;
        }

        public async Task<bool> Run(ICallContext context)
        {

            // The cells that call widgets, across sheets, from the selected cells.
            CellSelections = _tasks.GetRelevantCellsAcrossSheets(context, context.RunningApp.App.AsExcelApp(), SelectedCells);
            Widgets = new Widgets(CellSelections.UniqueWidgets);
            if (Widgets.IsNullOrEmpty())
            {
                ErrorMessage = "No functions found for this operation.";
                LogHelper.Info(ErrorMessage);
                return false;
            }

            Widget widget;
            // With several widgets the callback chooses one; a null answer is treated as a cancel
            // and returns false with no message.
            if (Widgets.Count > 1)
            {
                widget = _needWidgetCB(Widgets);
                if (widget == null) return false;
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
            // Null and empty are checked separately so each case logs its own message.
            var cells = CellSelections.CellsForWidget(widget);
            if (cells == null)
            {
                ErrorMessage = "No cells for widget.";
                LogHelper.Info(ErrorMessage);
                return false;
            }

            if (!cells.Any())
            {
                ErrorMessage = "No cells found.";
                LogHelper.Info(ErrorMessage);
                return false;
            }

            // Formatting runs before validation, so the base highlighting is already applied even
            // when IsValid then rejects the selection.
            DoCellsFormatting(context, cells);


            var option = new BuildDrillDownParams(widget, _customFunctions)
            {
                Cells = cells.ToList()
            };
            // Item1 is the pass flag and Item2 the message stored on failure.
            var validation = IsValid(context, option);
            if (!validation.Item1)
            {
                ErrorMessage = validation.Item2;
                return false;
            }

            LogHelper.Info("Start running task");

            // .Result blocks until the query build finishes; a false result stops the task before
            // anything is sent.
            if (!option.Run(context).Result)
            {
                ErrorMessage = "Run task failed.";
                LogHelper.Warn(ErrorMessage);
                return false;
            }

            // Each run gets a new GUID as its command id. CellRange joins the widget cells'
            // addresses with commas, so two cells give two addresses separated by one comma.
            var data = new DrillDownGraphical(Guid.NewGuid().ToString())
            {
                CellRange = string.Join(",", cells.Select(k => k.TryGetAddress())),
                WidgetOrFunctionId = widget.SchemaId,
                PageTitle = PageTitle,
                PageEditTitle = PageEditTitle,
                TemplateId = widget.TemplateIdOrZero,
                WidgetFilters = widget.CustomWidgetFilters.ToServerFilterObject(
                    option.DrillDownDimensions,
                    true),
                GlobalFilters = _wp.GetMergedGlobalFilters(context.RunningApp.File, widget.TemplateIdOrZero)
                    .ToServerGlobalFilterObject(),
                DimensionFilters =
                            option.DrillDownDimensions.Select(item => new ModelExtensions.SrvModelMultiValues(item.Field, item.SourceValue, item.Name)).ToList()
            };

            // Only the first test query's aggregation type is used; with no queries or a null
            // first value, AggType keeps its default.
            if (!option.TestQueries.IsNullOrEmpty())
            {
                if (option.TestQueries.First().Value != null)
                {
                    data.AggType = option.TestQueries.First().Value.AggType;
                }
            }

            this.RunExternalApp(context, data);

            return true;
        }

        /// <summary>
        /// Default sends the record as-is under ElectronCommand; the AI tasks override this to wrap
        /// it in a payload with cell values.
        /// </summary>
        protected virtual void RunExternalApp(ICallContext context, DrillDownGraphical data)
        {
            AddinUtils.WriteCommandToCommandsFile(ElectronCommand, data);
        }

        protected virtual void DoCellsFormatting(ICallContext context, IList<Range> cellsForWidget)
        {
            // The highlight set comes from the first widget's addresses and is registered for the
            // active file and sheet before the named value and rules are added.
            HashSet<string> cells = CellSelections.AddressesForFirstWidget();

            // This call is outside the try, so an exception here propagates out of Run.
            _graphicHighlight.AddCellsForGraphicalHighlight(context.RunningApp.File, context.RunningApp.Sh.AsWorksheet().Name,
                cells);
            try
            {
                // The formula passes the quoted file name, the quoted sheet name and a
                // CELL("address") result to the custom highlight function.
                string fx =
                    $"={_customFunctions.IsGraphicalHighlightFunction}({context.RunningApp.File.AddQuotes()},{context.RunningApp.Sh.AsWorksheet().Name.AddQuotes()}, CELL(\"address\",A1))";
                LogHelper.Info($"Update dr_graphical_drilldown with {fx}");
                _NameRangesManager.AddOrUpdateNamedValue(context.RunningApp.Document.AsWorkbook(), CONTROL_NAME_VALUE,
                    fx);

                foreach (var k in cellsForWidget)
                {
                    LogHelper.Info($"Adding for {k.TryGetAddress()}");
                    // Each widget cell gets an expression rule that compares against the named
                    // value and is filled when that formula is true. Color.FromArgb with three
                    // arguments is red 255, green 212, blue 204, and ToOle converts it to Excel's
                    // colour integer.
                    var newFormatCondition = k.FormatConditions
                        .Add(XlFormatConditionType.xlExpression, XlFormatConditionOperator.xlEqual, $"={CONTROL_NAME_VALUE}");
                    newFormatCondition.Interior.Color = ColorTranslator.ToOle(Color.FromArgb(255, 212, 204));
                }
            }
            catch (Exception exception)
            {
                // Failures in the named value or rules are only logged as a warning, so Run goes
                // on to validation.
                exception.LogExceptionWarn("Error Graphical drill down");
            }
        }

        /// <summary>
        /// The base implementation accepts every selection.
        /// </summary>
        protected virtual Tuple<bool, string> IsValid(ICallContext context, BuildDrillDownParams buildParams)
        {
            return new Tuple<bool, string>(true, null);
        }
    }
}
