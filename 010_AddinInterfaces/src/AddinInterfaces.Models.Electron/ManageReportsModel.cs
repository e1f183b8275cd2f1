using System.Collections.Generic;
using System.Runtime.Serialization;

namespace AddinInterfaces.Models.Electron
{
    /// <summary>The desktop app's command that opens the report builder management.</summary>
    [DataContract]
    public class ManageReportsModel : ElectronModel
    {
        public ManageReportsModel() { }

        public ManageReportsModel(string guid) : base(guid) { }

        /// <summary>The reports the workbook already holds.</summary>
        [DataMember(Name = "usedReports")]
        public List<int> UsedReports { get; set; }

        [DataMember(Name = "enabledExportButtons")]
        public bool EnabledExportButtons { get; set; }
    }
}
