namespace Talvezo.DotNet.Models.PublishItems
{
    /// <summary>
    /// A published range that is a drawn table widget's data (beside the "range" and "chart" kinds of
    /// the selected objects).
    /// </summary>
    public static class TableDataRange
    {
        /// <summary>The kind the server knows such a published item by.</summary>
        public const string TypeName = "table_data";
    }
}
