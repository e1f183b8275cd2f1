using AddinInterfaces.Models;

namespace AddinInterfaces.Models.Electron
{
    /// <summary>The desktop app's reply from the data/formula builder.</summary>
    public class DataBuilder : WidgetExternalInfo
    {
    }
}
