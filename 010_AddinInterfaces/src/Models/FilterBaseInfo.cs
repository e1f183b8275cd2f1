/*
 * Identifies a filter by its field and the widget it belongs to. It exposes the widget's schema
 * id, or 0 when there is no widget info, and a key that is shared per widget. A global filter
 * instead gets a key of 0_ followed by its field.
 */
using AddinInterfaces.Models.Widgets;
using DotNetUtils;

namespace AddinInterfaces.Models
{
    public class FilterBaseInfo
    {
        public FilterBaseInfo(Widgets.WidgetBaseInfo wbi, int field, bool global = false)
        {
            _widgetBaseInfo = wbi;
            Field = field;
            IsGlobal = global;
        }

        public bool IsTable { get; set; }
        public bool IsFunction { get; set; }
        public bool IsGlobal { get; }
        public int Field { get; }

        public int WidgetSchemaId
        {
            get
            {
                return _widgetBaseInfo?.SchemaId ?? 0;
            }
        }

        public string WidgetKey
        {
            get
            {
                // Example: global field 15 gives "0_15"; a non-global filter without widget info
                // gives null.
                return IsGlobal ? $"0_{Field}" : _widgetBaseInfo?.Key;
            }
        }

        protected WidgetBaseInfo _widgetBaseInfo { get; set; }
    }
}
