using ExcelExtensions;

namespace AddinInterfaces.Models.Metrics
{
    /// <summary>
    /// The Excel number format of a metric's cell, from the number format the metric was created
    /// with in the catalog.
    /// </summary>
    public static class MetricNumberFormat
    {
        /// <summary>
        /// The Excel format code for the catalog's format ("number", "integer", "percent"; case
        /// ignored); null when the format is blank or has no Excel code, so the cell keeps its own.
        /// </summary>
        public static string ExcelCodeOrNull(string catalogFormat)
        {
            switch (catalogFormat?.Trim().ToLowerInvariant())
            {
                case "number":
                case "decimal":
                    return RangeExtensions.DECIMAL_FORMAT;
                case "integer":
                    return "#,##0";
                case "percent":
                case "percentage":
                    return RangeExtensions.PERCENTAGE_FORMAT;
                default:
                    return null;
            }
        }
    }
}
