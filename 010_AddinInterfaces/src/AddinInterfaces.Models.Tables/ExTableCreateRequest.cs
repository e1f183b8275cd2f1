using System.Collections.Generic;

namespace AddinInterfaces.Models.Tables
{
    /// <summary>The body that creates a DR Excel table definition on a template.</summary>
    public class ExTableCreateRequest
    {
        public string Name { get; set; }
        public int Template { get; set; }
        public List<ExTableFieldRef> Fields { get; set; }
        public List<ExTableValRequest> ExTableVals { get; set; }
        public int? DimensionField { get; set; }
    }
}
