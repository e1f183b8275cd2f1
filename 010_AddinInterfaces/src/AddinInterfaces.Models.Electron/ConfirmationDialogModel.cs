namespace AddinInterfaces.Models.Electron
{
    /// <summary>The desktop app's command that opens a confirmation dialog.</summary>
    public class ConfirmationDialogModel : ElectronModel
    {
        public ConfirmationDialogModel() { }

        public ConfirmationDialogModel(string guid) : base(guid) { }

        public string Title { get; set; }
        public string Description { get; set; }
        public string Question { get; set; }
        public string ButtonText { get; set; }
        /// <summary>The page the confirm button opens.</summary>
        public string ConfirmUrl { get; set; }
    }
}
