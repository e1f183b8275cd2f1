using System.Runtime.Serialization;
using AddinInterfaces.Models;

namespace AddinInterfaces.Models.Electron
{
    /// <summary>The desktop app's reply from the data/formula builder.</summary>
    [DataContract]
    public class DataBuilder : WidgetExternalInfo
    {
        /// <summary>The built formula to write into the cell.</summary>
        [DataMember(Name = "formula")]
        public string Formula { get; set; }

        /// <summary>The function the formula calls (a plain function, not a metric).</summary>
        [DataMember(Name = "functionId")]
        public string FunctionId { get; set; }

        /// <summary>True when the formula is a metric call; its id is then the reply's id.</summary>
        [DataMember(Name = "isMetric")]
        public bool IsMetric { get; set; }

        /// <summary>The report of an exported report builder.</summary>
        [DataMember(Name = "reportId")]
        public int ReportId { get; set; }
    }
}
