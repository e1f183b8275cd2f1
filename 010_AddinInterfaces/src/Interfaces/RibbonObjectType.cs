namespace AddinInterfaces.Interfaces
{
    /// <summary>
    /// Kind of object shown on the ribbon's filter area.
    /// </summary>
    public enum RibbonObjectType
    {
        widgetFilter,
        globalFilter,
        globalFilterV2,
        tableFilter,
        selectorValue,
        dynamicDimensionFilter,
        LogicalTemplate,
        FunctionFilter,
        ListFilter,
        Horizontal,
        Vertical
    }
}
