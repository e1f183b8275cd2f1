/*
 * Holds one cell's value as text under the JSON key value.
 */
using System.Runtime.Serialization;

namespace AddinInterfaces.Models
{
    [DataContract]
    public class CellValue
    {
        [DataMember(Name ="value")]
        public string Value { get; set; }
    }
}
