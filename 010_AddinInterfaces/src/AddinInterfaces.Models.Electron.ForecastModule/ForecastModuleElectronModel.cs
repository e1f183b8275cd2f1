using System.Collections.Generic;
using System.Runtime.Serialization;

namespace AddinInterfaces.Models.Electron.ForecastModule
{
    /// <summary>
    /// Opens the desktop app's forecast (planning) module design on a dynamic range's formula
    /// columns, with the module's current columns and function when it has one.
    /// </summary>
    [DataContract]
    public class ForecastModuleElectronModel : ElectronModel
    {
        public ForecastModuleElectronModel(string guid, ManagedFileServerData serverData) : base(guid, serverData) { }

        [DataMember(Name = "columnsRange")]
        public ColumnsRange ColumnsRange { get; set; }

        [DataMember(Name = "columns")]
        public List<string> Columns { get; set; }

        [DataMember(Name = "formula")]
        public string Formula { get; set; }

        [DataMember(Name = "applyTo")]
        public string ApplyTo { get; set; }
    }
}
