using System.Linq;
using AddinInterfaces.Models.Functions;
using ExcelExtensions.FeatureFlags;

namespace AddinInterfaces.Models.Electron
{
    /// <summary>What the formula builder is told about metrics: whether the host writes them, and the call being edited.</summary>
    public static class MetricEditPayload
    {
        /// <summary>Opens the builder on an existing metric call: its id and the call's arguments after the metric.</summary>
        public static void Apply(BuilderModel model, int metricId, string formula)
        {
            model.MetricId = metricId;
            model.MetricArguments = MetricFunctions.CallArguments(formula)?.Skip(1).ToList();
        }

        public static void ApplyHostSupport(BuilderModel model)
        {
            model.SupportsMetrics = MetricFeatureFlags.IsExcelFunctionsEnabled;
        }
    }
}
