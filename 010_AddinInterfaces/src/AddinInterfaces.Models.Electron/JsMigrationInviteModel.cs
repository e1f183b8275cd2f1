namespace AddinInterfaces.Models.Electron
{
    /// <summary>The desktop app's command that opens the Office.js migration invite.</summary>
    public class JsMigrationInviteModel : ElectronModel
    {
        public JsMigrationInviteModel() { }

        public JsMigrationInviteModel(string guid) : base(guid) { }
    }
}
