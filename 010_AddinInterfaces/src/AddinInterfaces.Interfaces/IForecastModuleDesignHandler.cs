using AddinInterfaces.Models.DynamicRanges;
using AddinInterfaces.Models.ForecastModule;

namespace AddinInterfaces.Interfaces
{
    /// <summary>
    /// Keeps a dynamic range's forecast module (its columns and function) in the workbook's names.
    /// </summary>
    public interface IForecastModuleDesignHandler
    {
        ForecastModuleSchema GetForecastModuleInfo(ICallContext context, int dynamicRangeId);
        void UpdateForecastModuleNameRanges(ICallContext context, DynamicRangeSchema drSchema, Microsoft.Office.Interop.Excel.Range formulaRange);
    }
}
