using AddinInterfaces.Models;

namespace AddinInterfaces.Models.Electron.EmbeddedRange
{
    /// <summary>The desktop app's reply from the embedded ranges management.</summary>
    public class EmbeddedItemsManagementResultModel : WidgetExternalInfo
    {
    }
}
