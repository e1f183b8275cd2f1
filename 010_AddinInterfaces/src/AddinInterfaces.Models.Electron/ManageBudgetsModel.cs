namespace AddinInterfaces.Models.Electron
{
    /// <summary>The desktop app's command that opens the budget builder management.</summary>
    public class ManageBudgetsModel : ElectronModel
    {
        public ManageBudgetsModel() { }

        public ManageBudgetsModel(string guid) : base(guid) { }
    }
}
