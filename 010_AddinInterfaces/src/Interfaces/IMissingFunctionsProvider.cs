using System.Collections.Generic;
using System.Threading.Tasks;
using AddinInterfaces.Models.Widgets;

namespace AddinInterfaces.Interfaces
{
    /// <summary>Finds the functions a workbook's formulas call that the workbook does not hold.</summary>
    public interface IMissingFunctionsProvider
    {
        Task<IEnumerable<WidgetMissingItem>> GetMissingFunctions(ICallContext context);
    }
}
