using System.Collections.Generic;
using System.Runtime.Serialization;

namespace AddinInterfaces.Models.Electron.EmbeddedRange
{
    /// <summary>The desktop app's command that opens the management of the file's embedded ranges.</summary>
    [DataContract]
    public class EmbeddedItemsManagementModel : ElectronModel
    {
        public EmbeddedItemsManagementModel(string guid, ManagedFileServerData serverData, List<EmbeddedItemsModel> items)
            : base(guid, serverData)
        {
            Items = items;
        }

        [DataMember(Name = "items")]
        public List<EmbeddedItemsModel> Items { get; set; }
    }

    /// <summary>One embedded range as the management window lists it.</summary>
    [DataContract]
    public class EmbeddedItemsModel
    {
        [DataMember(Name = "range")]
        public string Range { get; set; }

        [DataMember(Name = "widgetName")]
        public string WidgetName { get; set; }

        [DataMember(Name = "widgetNameRange")]
        public string WidgetNameRange { get; set; }

        [DataMember(Name = "dashboardName")]
        public string DashboardName { get; set; }

        [DataMember(Name = "tab")]
        public string Tab { get; set; }

        [DataMember(Name = "dashboardId")]
        public int? DashboardId { get; set; }
    }

    /// <summary>What the user asked for one embedded range: "delete" or "editRange" (with the new range).</summary>
    [DataContract]
    public class EmbeddedItemCommand
    {
        [DataMember(Name = "command")]
        public string Command { get; set; }

        [DataMember(Name = "widgetNameRange")]
        public string WidgetNameRange { get; set; }

        [DataMember(Name = "newRange")]
        public string NewRange { get; set; }
    }
}
