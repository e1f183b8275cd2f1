
namespace AddinInterfaces.Models.Tables
{
    /// <summary>A value column of a table definition: a field and its aggregator.</summary>
    public class ExTableValRequest
    {
        public int Field { get; set; }
        public string Aggregator { get; set; }
    }
}
