/*
 * Defines drill-down tasks that reuse the base Run flow but change what goes to the external app.
 * The comparative-analysis task and the abstract AI base both skip the base's cell highlighting,
 * and both reject selections that mix aggregation types. The AI base also attaches each selected
 * cell's address and value, then sends the data wrapped in a payload. The two concrete AI tasks
 * only supply their command name and page titles.
 */
using System;
using System.Linq;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models.Electron;
using System.Collections.Generic;
using Talvezo.DotNet.Utils.Json;
using ExcelExtensions;
using Microsoft.Office.Interop.Excel;
using Range = Microsoft.Office.Interop.Excel.Range;

namespace AddinAPI.CommonTasks
{
    public class DrillDownComparativeAnalysisTask : DrillDownVisualTask
    {
        public DrillDownComparativeAnalysisTask(IWidgetDataProvider wp, IGraphicHighlight graphicHighlight, ICustomFunctions customFunctions, IAddinTasks tasks, INameRangesManager NameRangesManager, NeedWidget needWidgetCB)
            : base(wp, graphicHighlight, customFunctions, tasks, NameRangesManager, needWidgetCB)
        {
        }

        protected override string ElectronCommand => "comparativeAnalysis";
        protected override string PageTitle => "Comparative Analysis | Ledgerly";
        protected override string PageEditTitle => "Comparative Analysis Edit | Ledgerly";

        /// <summary>
        /// Left empty, so this task adds no highlight named value or conditional formatting to the
        /// widget cells, unlike the base implementation.
        /// </summary>
        protected override void DoCellsFormatting(ICallContext context, IList<Range> cellsForWidget)
        {
        }

        protected override Tuple<bool, string> IsValid(ICallContext context, BuildDrillDownParams buildParams)
        {
            // Run sets CellSelections before it calls IsValid. Zero or one aggregation type
            // passes; two or more fail, and this message becomes Run's ErrorMessage.
            var valid = CellSelections.AggregationsCount <= 1;
            string message = null;
            if (!valid)
            {
                message = "You’ve selected different types of aggregation. Please change your selection";
            }

            return new Tuple<bool, string>(valid, message);
        }
    }

    public abstract class DrillDownAIBase : DrillDownVisualTask
    {
        /// <summary>
        /// Re-declared abstract, so each concrete AI task must supply its own command name and
        /// titles. The command name picks the commands-file entry that the payload is written
        /// under.
        /// </summary>
        protected abstract override string ElectronCommand { get; }
        protected abstract override string PageTitle { get; }
        protected abstract override string PageEditTitle { get; }

        public DrillDownAIBase(IWidgetDataProvider wp, IGraphicHighlight graphicHighlight, ICustomFunctions customFunctions, IAddinTasks tasks, INameRangesManager NameRangesManager, NeedWidget needWidgetCB)
            : base(wp, graphicHighlight, customFunctions, tasks, NameRangesManager, needWidgetCB)
        {
        }

        /// <summary>
        /// Empty for the same reason as in the comparative task: AI tasks leave the selected cells
        /// unformatted.
        /// </summary>
        protected override void DoCellsFormatting(ICallContext context, IList<Range> cellsForWidget)
        {
        }

        protected override Tuple<bool, string> IsValid(ICallContext context, BuildDrillDownParams buildParams)
        {
            var valid = CellSelections.AggregationsCount <= 1;
            string message = null;
            if (!valid)
            {
                message = "You’ve selected different types of aggregation. Please change your selection";
            }

            return new Tuple<bool, string>(valid, message);
        }

        protected override void RunExternalApp(ICallContext context, DrillDownGraphical data)
        {
            // Values come from every cell in CellSelections, not only the chosen widget's cells. A
            // repeated full address overwrites the earlier entry, so the last value wins.
            data.CellValues = new Dictionary<string, object>();
            foreach (var r in CellSelections.Select(r => r.Cell))
            {
                string key = r.TryGetFullAddress();
                object value = r.Value2;
                data.CellValues[key] = value;
            }

            // The serialized data, including CellValues, is nested as Payload, and the command
            // GUID and From are copied to the outer model.
            var payload = new ElectronModelWithPayload(data.CommandGuid)
            {
                Payload = data.Serialize(),
                From = data.From,
            };

            // Written under the subclass's command name rather than the base's default command.
            AddinUtils.WriteCommandToCommandsFile(ElectronCommand, payload);
        }
    }

    // ai_explain

    public class DrillDownAIExplainTask : DrillDownAIBase
    {
        public DrillDownAIExplainTask(IWidgetDataProvider wp, IGraphicHighlight graphicHighlight, ICustomFunctions customFunctions, IAddinTasks tasks, INameRangesManager namesRangesManagerCached, NeedWidget needWidgetCB)
            : base(wp, graphicHighlight, customFunctions, tasks, namesRangesManagerCached, needWidgetCB)
        {
        }

        /// <summary>
        /// The edit title equals the view title for this task.
        /// </summary>
        protected override string ElectronCommand => "ai_explain";
        protected override string PageTitle => "AI Explain | Ledgerly";
        protected override string PageEditTitle => "AI Explain | Ledgerly";
    }

    // ai_variance_analysis

    public class DrillDownAIVarianceAnalysisTask : DrillDownAIBase
    {
        public DrillDownAIVarianceAnalysisTask(IWidgetDataProvider wp, IGraphicHighlight graphicHighlight, ICustomFunctions customFunctions, IAddinTasks tasks, INameRangesManager NameRangesManager, NeedWidget needWidgetCB)
            : base(wp, graphicHighlight, customFunctions, tasks, NameRangesManager, needWidgetCB)
        {
        }

        protected override string ElectronCommand => "ai_variance_analysis";
        protected override string PageTitle => "AI Variance Analysis | Ledgerly";
        protected override string PageEditTitle => "AI Variance Analysis | Ledgerly";
    }
}
