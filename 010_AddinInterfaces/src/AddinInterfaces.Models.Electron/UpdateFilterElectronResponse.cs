using AddinInterfaces.Models;

namespace AddinInterfaces.Models.Electron
{
    /// <summary>The desktop app's reply from the filter values dialog.</summary>
    public class UpdateFilterElectronResponse : WidgetExternalInfo
    {
    }
}
