using System.Collections.Generic;
using System.Runtime.Serialization;

namespace AddinInterfaces.Models.Electron.ForecastModule
{
    /// <summary>
    /// What the forecast module design returns: the columns (letters) the module writes to and its
    /// function.
    /// </summary>
    [DataContract]
    public class ForecastModuleElectronModelResult : WidgetExternalInfo
    {
        [DataMember(Name = "columns")]
        public List<string> Columns { get; set; }

        [DataMember(Name = "formula")]
        public string Formula { get; set; }

        [DataMember(Name = "applyTo")]
        public string ApplyTo { get; set; }
    }
}
