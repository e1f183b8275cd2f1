
namespace AddinInterfaces.Models.Tables
{
    /// <summary>One DR Excel table definition, as listed or as created.</summary>
    public class ExTableCatalogItem
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int TemplateId { get; set; }
        public TemplateFieldItem DimensionField { get; set; }
    }
}
