using AddinInterfaces.Models;

namespace AddinInterfaces.Models.Electron
{
    /// <summary>The desktop app's reply from the unified filters dialog.</summary>
    public class UnifiedFiltersInfo : WidgetExternalInfo
    {
    }
}
