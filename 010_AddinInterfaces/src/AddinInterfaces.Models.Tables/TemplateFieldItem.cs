
/*
 * Holds one template field's id, name and type, plus a nullable hidden flag that may be left
 * unset.
 */
namespace AddinInterfaces.Models.Tables
{
    /// <summary>One field of a template.</summary>
    public class TemplateFieldItem
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public bool? IsHidden { get; set; }
    }
}
