namespace AddinInterfaces.Models
{
    /// <summary>
    /// Aggregation of a function widget, parsed from its "aggfun" text.
    /// </summary>
    public enum FunctionAggType
    {
        Sum,
        Average,
        Min,
        Max,
        Count,
        UniqueCount,
        UniqueValues
    }
}
