using System.Runtime.Serialization;

namespace Talvezo.DotNet.ServerModels
{
    /// <summary>
    /// A function (metric) a report or budget answer refers to: its schema id and name.
    /// </summary>
    [DataContract]
    public class FunctionDataBase
    {
        [DataMember(Name = "id")] public int Id { get; set; }
        [DataMember(Name = "name")] public string Name { get; set; }
    }
}
