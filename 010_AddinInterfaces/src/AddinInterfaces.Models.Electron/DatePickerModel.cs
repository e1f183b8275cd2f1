using System.Runtime.Serialization;

namespace AddinInterfaces.Models.Electron
{
    /// <summary>The desktop app's command that opens the date picker.</summary>
    [DataContract]
    public class DatePickerModel : ElectronModel
    {
        public DatePickerModel() { }

        public DatePickerModel(string guid) : base(guid) { }

        /// <summary>The picker opens on currentDate (a Unix timestamp) shown in format.</summary>
        public DatePickerModel(string guid, long currentDate, string format) : base(guid)
        {
            CurrentDate = currentDate;
            Format = format;
        }

        [DataMember(Name = "currentDate")]
        public long CurrentDate { get; set; }

        [DataMember(Name = "format")]
        public string Format { get; set; }

        /// <summary>Whether the picker offers the box that also places the date in the document.</summary>
        [DataMember(Name = "shouldShowAddCheckBox")]
        public bool ShouldShowAddCheckBox { get; set; }
    }
}
