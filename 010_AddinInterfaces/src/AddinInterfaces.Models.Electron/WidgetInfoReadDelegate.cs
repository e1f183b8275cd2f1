using AddinInterfaces.Models;

namespace AddinInterfaces.Models.Electron
{
    /// <summary>Called with each reply read from the desktop app while a dialog stays open.</summary>
    public delegate void WidgetInfoReadDelegate(WidgetExternalInfo info);
}
