/*
 * String constants naming the kinds of entity that are timed: ex-tables, functions, dynamic
 * ranges, and function, table and template drill-downs.
 */
namespace AddinInterfaces.Models.Performance
{
    public class PerformanceSummaryEntityNames
    {
        public const string ExTable = "ExTable";
        public const string Function = "Function";
        public const string DynamicRange = "DynamicRange";
        public const string FunctionDrillDown = "FunctionDrillDown";
        public const string TableDrillDown = "TableDrillDown";
        public const string TemplateDrillDown = "TemplateDrillDown";
    }
}
