namespace AddinInterfaces.Models.Electron
{
    /// <summary>The desktop app's command that opens the data/formula builder.</summary>
    public class BuilderModel : ElectronModel
    {
        public BuilderModel() { }

        public BuilderModel(string guid) : base(guid) { }
    }
}
