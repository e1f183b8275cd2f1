using AddinInterfaces.Models;

namespace AddinInterfaces.Models.Electron
{
    /// <summary>The desktop app's reply from the forecast module design.</summary>
    public class ForecastModuleElectronModelResult : WidgetExternalInfo
    {
    }
}
