
namespace AddinInterfaces.Models.Filters
{
    /// <summary>A template field of a global filter, by id.</summary>
    public class GlobalFilterFieldRef
    {
        public int Id { get; set; }
    }
}
