using AddinInterfaces.Models;

namespace AddinInterfaces.Models.Electron.EmbeddedRange
{
    /// <summary>The desktop app's reply from the create-publish-item dialog.</summary>
    public class CreatePublishItemElectronResultModel : WidgetExternalInfo
    {
    }
}
