using AddinInterfaces.Models;

namespace AddinInterfaces.Models.Electron
{
    /// <summary>The desktop app's reply from the PowerPoint widget picker.</summary>
    public class PowerPointWidgetInfo : WidgetExternalInfo
    {
        /// <summary>The chosen widget's link tag.</summary>
        [System.Runtime.Serialization.DataMember(Name = "widgetLink")]
        public string WidgetLink { get; set; }

        /// <summary>The user asked for the insight texts too.</summary>
        [System.Runtime.Serialization.DataMember(Name = "isWithInsights")]
        public bool? IsWithInsights { get; set; }
    }
}
