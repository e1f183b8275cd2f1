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
