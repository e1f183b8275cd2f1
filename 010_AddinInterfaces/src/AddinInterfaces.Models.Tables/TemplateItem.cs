using System.Collections.Generic;

namespace AddinInterfaces.Models.Tables
{
    /// <summary>One template of the catalog with its fields.</summary>
    public class TemplateItem
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string DataModel { get; set; }
        public List<TemplateFieldItem> Fields { get; set; }
    }
}
