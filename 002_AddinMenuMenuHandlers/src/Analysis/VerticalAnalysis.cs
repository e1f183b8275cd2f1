/*
 * Defines two vertical-analysis menu handlers that share VerticalAnalysisBase. Each one supplies
 * only its label, its VerticalMode and its analytics constant.
 */
using AddinAPI;
using AddinAPI.CommonTasks;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models.Widgets;
using AddinMenu.Properties;
using DotNetUtils;
using ExcelExtensions;

namespace AddinMenu.MenuHandlers.Analysis
{
    [MenuHandler(Names = new[] { "vertical_analysis_pos_neg" })]
    public class VerticalAnalysisPosNeg : VerticalAnalysisBase
    {
        public override string GetLabel(ICallContext context) => Ctrl.RM.GetString("ImpactButton");
        // PosNeg mode is paired with the ImpactButton label and the pos/neg analytics constant.
        public override VerticalMode Mode => VerticalMode.PosNeg;

        protected override AnalyticsData Analytics(ICallContext context) =>
            new AnalyticsDataExcel(AnalyticsConstants.VERTICAL_ANALYSIS_POS_NEG, context);
    }

    [MenuHandler(Names = new[] { "vertical_analysis_abs" })]
    public class VerticalAnalysisAbs : VerticalAnalysisBase
    {
        public override string GetLabel(ICallContext context) => Ctrl.RM.GetString("TotalImpactButton");
        // Abs mode is paired with the TotalImpactButton label and the absolute analytics constant.
        public override VerticalMode Mode => VerticalMode.Abs;

        protected override AnalyticsData Analytics(ICallContext context) =>
            new AnalyticsDataExcel(AnalyticsConstants.VERTICAL_ANALYSIS_ABS, context);
    }
}
