/*
 * Holds a widget drill-down request for JSON, using the snake_case property names as the
 * serialized keys.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace AddinAPI.API
{
    public class WidgetDrillDownPayload
    {
        public List<string> cols { get; set; } = new List<string>();
        public List<string> document_version_ids { get; set; } = new List<string>();
        public object filters { get; set; }
        public object custom_widget_filters { get; set; }
        public long? frame_date_filter_reference_date { get; set; }

        /// <summary>
        /// Json.NET finds this method by naming convention and leaves the reference date out of the
        /// JSON when it is null.
        /// </summary>
        public bool ShouldSerializeframe_date_filter_reference_date()
        {
            return frame_date_filter_reference_date != null;
        }
    }
}
