using AddinInterfaces.Models;

namespace AddinInterfaces.Models.Electron
{
    /// <summary>The desktop app's reply from the refresh window.</summary>
    public class RefreshExternalInfo : WidgetExternalInfo
    {
        /// <summary>The user confirmed the refresh.</summary>
        [System.Runtime.Serialization.DataMember(Name = "isRefresh")]
        public bool IsRefresh { get; set; }
    }
}
