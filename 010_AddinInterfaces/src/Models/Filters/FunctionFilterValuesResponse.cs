/*
 * Carries a named list of string values, mapped to the serialized keys name and values.
 */
using System.Runtime.Serialization;

using System.Collections.Generic;

namespace AddinInterfaces.Models.Filters
{
    public class FunctionFilterValuesResponse
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "values")]
        public List<string> Values { get; set; }
    }
}
