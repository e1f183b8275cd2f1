using AddinInterfaces.Models;

namespace AddinInterfaces.Models.Electron
{
    /// <summary>The desktop app's reply from the refresh window.</summary>
    public class RefreshExternalInfo : WidgetExternalInfo
    {
    }
}
