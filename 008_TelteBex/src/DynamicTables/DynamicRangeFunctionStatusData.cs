using System.Collections.Generic;

namespace TelteBex.DynamicTables
{
    /// <summary>
    /// Function status per cell key, tagged with the definition it belongs to.
    /// </summary>
    public class DynamicRangeFunctionStatusData : Dictionary<string, CellDrFunctionsStatus>
    {
        public int SchemaId { get; set; }
    }
}
