/*
 * Request body for a function drill-down, with property names written in the snake_case form they
 * take on the wire. A serializer that follows the ShouldSerialize naming pattern leaves out the
 * optional reference date and currency code.
 */
using DotNetUtils;
using System.Collections.Generic;

namespace AddinAPI.API
{
    public class FunctionsDrillDownModel
    {
        public List<string> agg_type { get; set; }
        public long? frame_date_filter_reference_date { get; set; }
        public bool ShouldSerializeframe_date_filter_reference_date()
        {
            // The reference date is written only when it has a value, so a null is never sent.
            return frame_date_filter_reference_date.HasValue;
        }
        public string currency_code { get; set; }
        public bool ShouldSerializecurrency_code()
        {
            return !currency_code.IsNullOrWhiteSpace();
        }
        /// <summary>
        /// The filters start as empty lists, so they go out as empty arrays unless a caller assigns
        /// something else.
        /// </summary>
        public object global_filters { get; set; } = new List<object>();
        public object table_filters { get; set; } = new List<object>();
        public object function_filters { get; set; } = new List<object>();
    }
}
