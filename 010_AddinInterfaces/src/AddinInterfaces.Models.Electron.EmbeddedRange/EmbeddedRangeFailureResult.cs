using System.Runtime.Serialization;
using AddinInterfaces.Models;

namespace AddinInterfaces.Models.Electron.EmbeddedRange
{
    /// <summary>The desktop app's reply from the embedded range failure screen.</summary>
    public class EmbeddedRangeFailureResult : WidgetExternalInfo
    {
        [DataMember(Name = "tryAgain")]
        public bool TryAgain { get; set; }
    }
}
