namespace AddinInterfaces.Models.Electron
{
    /// <summary>The desktop app's command that opens the report builder management.</summary>
    public class ManageReportsModel : ElectronModel
    {
        public ManageReportsModel() { }

        public ManageReportsModel(string guid) : base(guid) { }
    }
}
