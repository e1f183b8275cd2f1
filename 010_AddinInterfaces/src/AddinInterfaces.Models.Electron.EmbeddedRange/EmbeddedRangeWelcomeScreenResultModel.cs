using AddinInterfaces.Models;

namespace AddinInterfaces.Models.Electron.EmbeddedRange
{
    /// <summary>The desktop app's reply from the embedded range welcome screen.</summary>
    public class EmbeddedRangeWelcomeScreenResultModel : WidgetExternalInfo
    {
    }
}
