
namespace AddinInterfaces.Models.Filters
{
    /// <summary>A field a global filter applies to.</summary>
    public class AvailableFilterField
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }
}
