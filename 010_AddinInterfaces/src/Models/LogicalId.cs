/*
 * Pairs a logical id with a coordinate, read from the JSON keys lid and coordinate.
 */
using System.Runtime.Serialization;

namespace AddinInterfaces.Models
{
    [DataContract]
    public class LogicalId
    {
        [DataMember(Name = "lid")]
        public string LID { get; set; }

        [DataMember(Name = "coordinate")]
        public string Coordinate { get; set; }
    }
}
