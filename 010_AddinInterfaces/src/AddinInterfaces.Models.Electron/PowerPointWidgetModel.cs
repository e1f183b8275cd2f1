namespace AddinInterfaces.Models.Electron
{
    /// <summary>The desktop app's command that opens the PowerPoint widget picker.</summary>
    public class PowerPointWidgetModel : ElectronModel
    {
        public PowerPointWidgetModel() { }

        public PowerPointWidgetModel(string guid) : base(guid) { }

        public PowerPointWidgetModel(string guid, ManagedFileServerData serverData) : base(guid, serverData) { }

        /// <summary>The picker offers generated insight texts with the widget.</summary>
        [System.Runtime.Serialization.DataMember(Name = "insightsEnabled")]
        public bool InsightsEnabled { get; set; }

        /// <summary>The chart ids already linked in the presentation.</summary>
        [System.Runtime.Serialization.DataMember(Name = "existingWidgets")]
        public System.Collections.Generic.List<int> ExistingWidgets { get; set; }
    }
}
