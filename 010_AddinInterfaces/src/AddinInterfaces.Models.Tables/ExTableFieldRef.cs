
namespace AddinInterfaces.Models.Tables
{
    /// <summary>A template field of a table definition, by id.</summary>
    public class ExTableFieldRef
    {
        public int Id { get; set; }
    }
}
