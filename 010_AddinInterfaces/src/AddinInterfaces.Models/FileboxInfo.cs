using System.Runtime.Serialization;

namespace AddinInterfaces.Models
{
    /// <summary>The filebox the user picked or described in the desktop app's connect dialog, with its scenario and use type.</summary>
    [DataContract]
    public class FileboxInfo : WidgetExternalInfo
    {
        [DataMember(Name = "scenario")]
        public string Scenario { get; set; }

        [DataMember(Name = "use_type")]
        public string UseType { get; set; }
    }
}
