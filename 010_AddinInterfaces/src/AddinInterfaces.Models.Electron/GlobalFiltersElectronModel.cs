using System.Collections.Generic;
using System.Runtime.Serialization;

namespace AddinInterfaces.Models.Electron
{
    /// <summary>The desktop app's command that opens the filter values dialog on one of the workbook's global filters.</summary>
    [DataContract]
    public class GlobalFiltersElectronModel : ElectronModel
    {
        public GlobalFiltersElectronModel(string guid) : base(guid) { }

        [DataMember(Name = "activeFilterId")]
        public int ActiveFilterId { get; set; }

        [DataMember(Name = "filters")]
        public List<FilterForElectron> Filters { get; set; }

        /// <summary>The date picker's value as a Unix timestamp, null when none is set.</summary>
        [DataMember(Name = "referenceDate")]
        public long? ReferenceDate { get; set; }
    }

    /// <summary>One global filter as the filter values dialog shows it.</summary>
    [DataContract]
    public class FilterForElectron
    {
        [DataMember(Name = "id")]
        public int Id { get; set; }

        [DataMember(Name = "fields")]
        public List<FilterFieldForElectron> Fields { get; set; }

        [DataMember(Name = "values")]
        public object Values { get; set; }

        [DataMember(Name = "isExcluded")]
        public bool IsExcluded { get; set; }

        [DataMember(Name = "isRestrictValues")]
        public bool IsRestrictValues { get; set; }

        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "type")]
        public string Type { get; set; }

        [DataMember(Name = "isReadonly")]
        public bool IsReadonly { get; set; }
    }

    /// <summary>A field a global filter applies to, with the table (template) it belongs to.</summary>
    [DataContract]
    public class FilterFieldForElectron
    {
        [DataMember(Name = "id")]
        public int Id { get; set; }

        [DataMember(Name = "templateId")]
        public int? TemplateId { get; set; }
    }
}
