using System.Runtime.Serialization;
using Talvezo.DotNet.Models.ReportBuilder;

namespace AddinInterfaces.Models.Budgets
{
    /// <summary>
    /// What the server is sent to build a budget's commands: the budget's stored metadata, the global
    /// filters in the server's form, the workbook's reference date (Unix seconds) and its format, and
    /// the add-in's version.
    /// </summary>
    [DataContract]
    public class BudgetCommandsRequest
    {
        [DataMember(Name = "global_filters")]
        public object GlobalFilters { get; set; }

        [DataMember(Name = "report_metadata")]
        public ReportMetadata ReportMetadata { get; set; }

        [DataMember(Name = "date_picker")]
        public long? DatePicker { get; set; }

        [DataMember(Name = "date_picker_format")]
        public string DatePickerFormat { get; set; }

        [DataMember(Name = "addin_version")]
        public string AddinVersion { get; set; }
    }
}
