using System.Runtime.Serialization;
using AddinInterfaces.Models;

namespace AddinInterfaces.Models.Electron.EmbeddedRange
{
    /// <summary>The desktop app's reply from the create-publish-item dialog.</summary>
    public class CreatePublishItemElectronResultModel : WidgetExternalInfo
    {
        [DataMember(Name = "selectedWidget")]
        public SelectedWidgetModel SelectedWidget { get; set; }

        [DataMember(Name = "selectedDashboard")]
        public Dashboard SelectedDashboard { get; set; }

        [DataMember(Name = "highlight")]
        public bool Highlight { get; set; }
    }

    /// <summary>The widget chosen (or named) in the embed-in-dashboard dialog.</summary>
    [DataContract]
    public class SelectedWidgetModel
    {
        [DataMember(Name = "id")]
        public int? Id { get; set; }

        [DataMember(Name = "name")]
        public string Name { get; set; }
    }
}
