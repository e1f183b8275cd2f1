using System.Collections.Generic;
using System.Runtime.Serialization;

namespace AddinInterfaces.Models.Electron
{
    /// <summary>The desktop app's command that opens the data/formula builder.</summary>
    [DataContract]
    public class BuilderModel : ElectronModel
    {
        public BuilderModel() { }

        public BuilderModel(string guid) : base(guid) { }

        /// <summary>The builder for a file (its version); the date picker's date (unix time) when the file has one, else null.</summary>
        public BuilderModel(string guid, long? datePickerDate, ManagedFileServerData file) : base(guid, file)
        {
            DatePickerDate = datePickerDate;
        }

        [DataMember(Name = "datePickerDate")]
        public long? DatePickerDate { get; set; }

        /// <summary>The host window's bounds; null lets the builder centre on the screen.</summary>
        [DataMember(Name = "hostWindowRect")]
        public HostWindowRect HostWindowRect { get; set; }

        /// <summary>Whether the host writes metric formulas (the metrics flag is on).</summary>
        [DataMember(Name = "supportsMetrics")]
        public bool SupportsMetrics { get; set; }

        /// <summary>The metric being edited; null for a new formula.</summary>
        [DataMember(Name = "metricId")]
        public int? MetricId { get; set; }

        /// <summary>The edited call's arguments after the metric, in order (name, value, ...).</summary>
        [DataMember(Name = "metricArguments")]
        public List<string> MetricArguments { get; set; }
    }
}
