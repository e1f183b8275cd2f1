namespace AddinInterfaces.Models.Electron
{
    /// <summary>The desktop app's command that opens the FX conversion.</summary>
    public class FxConversionModel : ElectronModel
    {
        public FxConversionModel() { }

        public FxConversionModel(string guid) : base(guid) { }
    }
}
