using System.Runtime.Serialization;
using AddinInterfaces.Models;

namespace AddinInterfaces.Models.Electron.EmbeddedRange
{
    /// <summary>The desktop app's reply from the embedded range welcome screen.</summary>
    public class EmbeddedRangeWelcomeScreenResultModel : WidgetExternalInfo
    {
        [DataMember(Name = "showAgain")]
        public bool ShowAgain { get; set; }

        [DataMember(Name = "selectRange")]
        public bool SelectRange { get; set; }
    }
}
