/*
 * Pairs a document id with its password; only the password, under the key passwd, is a data
 * member.
 */
using System.Runtime.Serialization;

namespace AddinInterfaces.Models
{
    [DataContract]
    public class DocumentPassword
    {
        public int DocId { get; set; }

        [DataMember(Name = "passwd")]
        public string Password { get; set; }
    }
}
