
namespace AddinInterfaces.Models.Filters
{
    /// <summary>A global filter as the server created it, with its assigned id.</summary>
    public class CreatedGlobalFilter
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }
}
