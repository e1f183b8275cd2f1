using System.Collections.Generic;
using Talvezo.DotNet.Models.ForecastModule;

namespace AddinInterfaces.Models.ForecastModule
{
    /// <summary>
    /// The forecast (planning) module of a dynamic range: the columns it writes to and the function
    /// that fills them.
    /// </summary>
    public class ForecastModuleSchema
    {
        public List<string> Columns { get; set; }

        public ForecastModuleMetadata Metadata { get; set; }
    }
}
