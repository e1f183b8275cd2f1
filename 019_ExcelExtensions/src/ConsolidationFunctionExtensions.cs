using Microsoft.Office.Interop.Excel;

namespace ExcelExtensions
{
    /// <summary>
    /// A value aggregation as the server names it (sum, avg, count, min, max) as a pivot data
    /// field's consolidation function; anything else sums.
    /// </summary>
    public static class ConsolidationFunctionExtensions
    {
        public static XlConsolidationFunction ToConsolidationFunction(this string aggregator)
        {
            switch ((aggregator ?? "").Trim().ToLowerInvariant())
            {
                case "avg":
                case "average":
                case "mean":
                    return XlConsolidationFunction.xlAverage;
                case "count":
                    return XlConsolidationFunction.xlCount;
                case "min":
                    return XlConsolidationFunction.xlMin;
                case "max":
                    return XlConsolidationFunction.xlMax;
                default:
                    return XlConsolidationFunction.xlSum;
            }
        }
    }
}
