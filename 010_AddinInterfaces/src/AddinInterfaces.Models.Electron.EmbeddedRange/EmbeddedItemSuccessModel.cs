using System.Runtime.Serialization;

namespace AddinInterfaces.Models.Electron.EmbeddedRange
{
    /// <summary>The desktop app's command that shows the range was embedded in the dashboard.</summary>
    [DataContract]
    public class EmbeddedItemSuccessModel : ElectronModel
    {
        public EmbeddedItemSuccessModel(string guid, ManagedFileServerData serverData, int dashboardId)
            : base(guid, serverData)
        {
            DashboardId = dashboardId;
        }

        [DataMember(Name = "dashboardId")]
        public int DashboardId { get; set; }
    }
}
