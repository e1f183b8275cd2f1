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
        UniqueValues,
        /// <summary>Aggregation along the row or the column of the calling cell.</summary>
        row,
        column
    }
}
