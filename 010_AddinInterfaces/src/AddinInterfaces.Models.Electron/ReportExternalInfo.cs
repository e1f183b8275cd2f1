using AddinInterfaces.Models;

namespace AddinInterfaces.Models.Electron
{
    /// <summary>The desktop app's reply from the report/budget builder management.</summary>
    public class ReportExternalInfo : WidgetExternalInfo
    {
    }
}
