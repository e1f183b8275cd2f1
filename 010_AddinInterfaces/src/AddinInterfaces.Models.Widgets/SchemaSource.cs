namespace AddinInterfaces.Models.Widgets
{
    /// <summary>Where a widget's schema is read from.</summary>
    public enum SchemaSource
    {
        None,
        WidgetSchema,
        DbTable,
        FunctionTable,
        Hardcoded
    }
}
