namespace AddinInterfaces.Models
{
    /// <summary>The desktop app's reply from the FX conversion dialog.</summary>
    public class FxConversionExternalInfo : WidgetExternalInfo
    {
    }
}
