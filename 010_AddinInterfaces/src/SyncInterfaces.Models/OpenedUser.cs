using System.Runtime.Serialization;

namespace SyncInterfaces.Models
{
    /// <summary>
    /// A user who has the file open, as the server reports it.
    /// </summary>
    [DataContract]
    public class OpenedUser
    {
        [DataMember(Name = "id")]
        public int id { get; set; }

        [DataMember(Name = "name")]
        public string name { get; set; }

        [DataMember(Name = "email")]
        public string email { get; set; }

        public string DisplayName => string.IsNullOrWhiteSpace(name) ? email : name;

        public string Signature => $"{id}{email}";
    }
}
