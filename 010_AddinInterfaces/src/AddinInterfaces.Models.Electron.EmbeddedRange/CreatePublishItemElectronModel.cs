using System.Runtime.Serialization;

namespace AddinInterfaces.Models.Electron.EmbeddedRange
{
    /// <summary>
    /// The desktop app's command that opens the embed-in-dashboard dialog: the file, the
    /// dashboards to pick from and the range chosen in the workbook.
    /// </summary>
    [DataContract]
    public class CreatePublishItemElectronModel : ElectronModel
    {
        public CreatePublishItemElectronModel(string guid, ManagedFileServerData serverData, Dashboards dashboards, string address)
            : base(guid, serverData)
        {
            Dashboards = dashboards;
            Address = address;
        }

        [DataMember(Name = "dashboards")]
        public Dashboards Dashboards { get; set; }

        [DataMember(Name = "address")]
        public string Address { get; set; }
    }
}
