namespace AddinInterfaces.Models.Electron
{
    /// <summary>The desktop app's command that opens the PowerPoint widget picker.</summary>
    public class PowerPointWidgetModel : ElectronModel
    {
        public PowerPointWidgetModel() { }

        public PowerPointWidgetModel(string guid) : base(guid) { }
    }
}
