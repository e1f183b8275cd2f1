using AddinInterfaces.Models;

namespace AddinInterfaces.Models.Electron.EmbeddedRange
{
    /// <summary>The desktop app's reply from the embedded ranges reminder.</summary>
    public class ReminderEmbeddedRangeResultModel : WidgetExternalInfo
    {
    }
}
