using AddinInterfaces.Models;

namespace AddinInterfaces.Models.Electron
{
    /// <summary>The desktop app's reply from the PowerPoint widget picker.</summary>
    public class PowerPointWidgetInfo : WidgetExternalInfo
    {
    }
}
