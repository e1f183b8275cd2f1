using System.Runtime.Serialization;

namespace AddinInterfaces.Models.Reports
{
    /// <summary>The report the server made as a copy: its id and name.</summary>
    [DataContract]
    public class ReportCloneResponse
    {
        [DataMember(Name = "id")]
        public int Id { get; set; }

        [DataMember(Name = "name")]
        public string Name { get; set; }
    }
}
