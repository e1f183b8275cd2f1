/*
 * Data-contract models for function aliases: an alias string with an optional numeric id, and a
 * list type to carry several.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace AddinInterfaces.Models.Electron
{
    [DataContract]
    public class FunctionAlias
    {
        [DataMember(Name = "id")]
        public int? Id { get; set; }

        [DataMember(Name = "alias")]
        public string Alias { get; set; }
    }

    [DataContract]
    public class FunctionAliases : List<FunctionAlias>
    {
    }
}
