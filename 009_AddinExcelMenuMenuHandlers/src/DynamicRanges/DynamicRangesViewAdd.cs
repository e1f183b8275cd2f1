/*
 * Ribbon variant of the add action: it tags the click with the ribbon analytics event and supplies
 * no range, so the new schema's ListRange is built from null rather than from the current
 * selection.
 */
using AddinAPI;
using AddinInterfaces.Interfaces;
using Microsoft.Office.Interop.Excel;

namespace AddinExcelMenu.MenuHandlers.DynamicRanges
{
    [MenuHandler(Names = new string[] { "dynamic_ranges_add_ribbon", "dynamic_ranges_add_ribbon_connect" })]
    public class DynamicRangesViewAdd : DynamicRangesViewAddBase 
    {
        protected override AnalyticsData Analytics(ICallContext context)
        {
            return new AnalyticsDataExcel(AnalyticsConstants.DYNAMIC_RANGE_ADD_RIBBON, context);
        }

        protected override Microsoft.Office.Interop.Excel.Range GetRange(ICallContext context)
        {
            return null;
        }
    }
}
