namespace Talvezo.DotNet.ServerModels
{
    /// <summary>The kind of a widget: which routes serve its schema and data.</summary>
    public enum WidgetKind
    {
        Unset,
        Function,
        Metric,
        Table,
        TemplateTable,
        Chart,
        NativeSpresd,
        pagePreview,
        Raw,
        METRIC = Metric
    }
}

namespace Talvezo.DotNet.ServerModels
{
    public static class WidgetKindExtensions
    {
        public static bool IsFunction(this WidgetKind kind) => kind == WidgetKind.Function;

        public static bool IsMetric(this WidgetKind kind) => kind == WidgetKind.Metric;
    }
}
