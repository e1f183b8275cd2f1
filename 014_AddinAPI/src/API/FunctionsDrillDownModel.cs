/*
 * Holds drill-down parameters: aggregation types plus global, table and function filters, each
 * filter defaulting to an empty list.
 */
using System.Collections.Generic;

namespace AddinAPI.API
{
    public class FunctionsDrillDownModel
    {
        public List<string> agg_type { get; set; }
        public object global_filters { get; set; } = new List<object>();
        public object table_filters { get; set; } = new List<object>();
        public object function_filters { get; set; } = new List<object>();
    }
}
