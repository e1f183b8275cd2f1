/*
 * Maps each widget kind to where its schema is read from. Functions and metrics use the function
 * table, tables use the database table, template tables and charts use the widget schema, and page
 * previews and NativeSpresd are hardcoded.
 */
using Talvezo.DotNet.ServerModels;

namespace AddinInterfaces.Models.Widgets
{
    /// <summary>Picks the schema source of a widget kind.</summary>
    public static class WidgetSchemaRouting
    {
        public static SchemaSource SourceFor(WidgetKind kind)
        {
            switch (kind)
            {
                case WidgetKind.Function:
                case WidgetKind.Metric:
                    return SchemaSource.FunctionTable;
                case WidgetKind.Table:
                    return SchemaSource.DbTable;
                case WidgetKind.TemplateTable:
                case WidgetKind.Chart:
                    return SchemaSource.WidgetSchema;
                case WidgetKind.pagePreview:
                case WidgetKind.NativeSpresd:
                    return SchemaSource.Hardcoded;
                // Any other kind gets None.
                default:
                    return SchemaSource.None;
            }
        }
    }
}
