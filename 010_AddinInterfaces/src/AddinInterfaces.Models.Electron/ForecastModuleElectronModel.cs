namespace AddinInterfaces.Models.Electron
{
    /// <summary>The desktop app's command that opens the forecast module design.</summary>
    public class ForecastModuleElectronModel : ElectronModel
    {
        public ForecastModuleElectronModel() { }

        public ForecastModuleElectronModel(string guid) : base(guid) { }
    }
}
