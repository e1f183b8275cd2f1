using System.Collections.Generic;
using AddinInterfaces.Models.Filters;

namespace AddinInterfaces.Models
{
    /// <summary>
    /// What the server is asked to get ready before a presentation's published items are drawn:
    /// the widgets, as images or as values, under the document's filters and dates.
    /// </summary>
    public class PrepareModel
    {
        public List<int> WidgetIds { get; set; } = new List<int>();
        public bool ImageOnly { get; set; }
        public bool CompressImages { get; set; }
        public FilterValuesList GlobalFilters { get; set; }
        public long? TagDateValue { get; set; }
        public DatePicker DatePicker { get; set; } = new DatePicker();
    }
}
