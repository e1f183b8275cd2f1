/*
 * Builds the JSON body of a metric drill-down from a data query, level, global filters, reference
 * date and currency; From fills it and Newtonsoft writes it under the snake_case names below.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace AddinInterfaces.Models.Functions
{
    /// <summary>
    /// The body of a metric drill-down: the drilled query's fields and aggregation, the level,
    /// the global filters, the date picker's reference date and the reporting currency.
    /// </summary>
    public class MetricDrillDownRequest
    {
        [JsonProperty("level")]
        public string Level { get; set; }

        [JsonProperty("fields")]
        public IList<FunctionDataField> Fields { get; set; }

        /// <summary>
        /// Members marked Ignore are left out of the body when null, so a query without an
        /// aggregation sends no agg_type key.
        /// </summary>
        [JsonProperty("agg_type", NullValueHandling = NullValueHandling.Ignore)]
        public string AggType { get; set; }

        [JsonProperty("global_filters")]
        public object GlobalFilters { get; set; }

        [JsonProperty("frame_date_filter_reference_date", NullValueHandling = NullValueHandling.Ignore)]
        public long? FrameDateFilterReferenceDate { get; set; }

        [JsonProperty("currency_code", NullValueHandling = NullValueHandling.Ignore)]
        public string CurrencyCode { get; set; }

        [JsonProperty("format", NullValueHandling = NullValueHandling.Ignore)]
        public string Format { get; set; }

        /// <summary>
        /// From gives level, fields and global_filters non-null values, so they are written even
        /// when the inputs are missing. A blank level becomes "metric" and " RAW " becomes "raw". A
        /// null query sends an empty field list and no aggregation, and null filters send [].
        /// Format is never set here, so it stays out unless a caller sets it.
        /// </summary>
        public static MetricDrillDownRequest From(FunctionDataQuery query, string level, object globalFilters,
            long? frameDateFilterReferenceDate, string currencyCode)
        {
            return new MetricDrillDownRequest
            {
                Level = MetricDrillLevel.Normalize(level),
                Fields = query?.FieldsToSend ?? new List<FunctionDataField>(),
                AggType = query?.AggType,
                GlobalFilters = globalFilters ?? new List<object>(),
                FrameDateFilterReferenceDate = frameDateFilterReferenceDate,
                CurrencyCode = currencyCode
            };
        }
    }
}
