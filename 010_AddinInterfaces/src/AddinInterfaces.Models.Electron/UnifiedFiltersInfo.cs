using System.Runtime.Serialization;
using AddinInterfaces.Models;

namespace AddinInterfaces.Models.Electron
{
    /// <summary>The desktop app's reply from the unified filters dialog.</summary>
    [DataContract]
    public class UnifiedFiltersInfo : WidgetExternalInfo
    {
        /// <summary>The ribbon's global filter ids in the order the dialog now shows them.</summary>
        [DataMember(Name = "filters")]
        public int[] Filters { get; set; }
    }
}
