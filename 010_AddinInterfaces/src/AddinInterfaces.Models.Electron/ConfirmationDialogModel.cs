namespace AddinInterfaces.Models.Electron
{
    /// <summary>The desktop app's command that opens a confirmation dialog.</summary>
    public class ConfirmationDialogModel : ElectronModel
    {
        public ConfirmationDialogModel() { }

        public ConfirmationDialogModel(string guid) : base(guid) { }
    }
}
