using System.Runtime.Serialization;

namespace AddinInterfaces.Models.Electron
{
    /// <summary>
    /// The confirmation the desktop app shows before a submit while tables are still scanning:
    /// the least advanced scan, how many tables scan, its file counts and where to watch it.
    /// </summary>
    [DataContract]
    public class SubmitScanConfirmationModel : ElectronModel
    {
        public SubmitScanConfirmationModel(string guid) : base(guid) { }

        [DataMember(Name = "templateId")]
        public string TemplateId { get; set; }

        [DataMember(Name = "progress")]
        public int Progress { get; set; }

        [DataMember(Name = "tables")]
        public int Tables { get; set; }

        [DataMember(Name = "scanned", EmitDefaultValue = false)]
        public int? Scanned { get; set; }

        [DataMember(Name = "total", EmitDefaultValue = false)]
        public int? Total { get; set; }

        [DataMember(Name = "viewDetailsUrl", EmitDefaultValue = false)]
        public string ViewDetailsUrl { get; set; }
    }
}
