/*
 * Maps string keys to CellDrFunctionsStatus values and tags the whole map with a schema id.
 */
using System.Collections.Generic;
using Talvezo.DotNet.Models.Functions;

namespace TelteBex.DynamicTables
{
    public class DynamicRangeFunctionStatusData : Dictionary<string, CellDrFunctionsStatus>
    {
        public int SchemaId { get; set; }
    }
}
