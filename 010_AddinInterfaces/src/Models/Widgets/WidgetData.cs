using DotNetUtils;

namespace AddinInterfaces.Models.Widgets
{
    /// <summary>
    /// The data a widget data provider keeps for one widget id: the last answer and its result.
    /// </summary>
    public class WidgetData
    {
        public int Id { get; set; }
        public WidgetProcessedData Data { get; set; }
        public MultiParamResultHttp Result { get; set; }
    }
}
