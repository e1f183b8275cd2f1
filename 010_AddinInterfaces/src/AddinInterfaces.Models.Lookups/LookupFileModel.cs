
namespace AddinInterfaces.Models.Lookups
{
    /// <summary>One document of the lookup list.</summary>
    public class LookupFileModel
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int LutMissesCount { get; set; }
    }
}
