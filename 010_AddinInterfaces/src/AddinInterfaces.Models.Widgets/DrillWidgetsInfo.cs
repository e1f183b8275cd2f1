using System.Collections.Generic;

namespace AddinInterfaces.Models.Widgets
{
    /// <summary>The widgets found in cells' DR formulas, the function names that name no loaded
    /// widget, and the metric calls whose metric is not loaded yet.</summary>
    public class DrillWidgetsInfo
    {
        public List<WidgetWrap> WidgetsWrap { get; } = new List<WidgetWrap>();
        public List<string> MissingFunctionNames { get; } = new List<string>();
        public List<UnloadedMetricCall> UnloadedMetricCalls { get; } = new List<UnloadedMetricCall>();
    }
}
