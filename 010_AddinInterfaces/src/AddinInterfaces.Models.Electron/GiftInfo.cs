using AddinInterfaces.Models;

namespace AddinInterfaces.Models.Electron
{
    /// <summary>The desktop app's reply from the gift modal.</summary>
    public class GiftInfo : WidgetExternalInfo
    {
    }
}
