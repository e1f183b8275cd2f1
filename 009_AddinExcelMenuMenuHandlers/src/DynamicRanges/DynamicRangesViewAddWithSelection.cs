/*
 * Context-menu variant of the add action that seeds the new dynamic range with whatever is
 * selected in Excel and tags the click with the menu analytics event.
 */
using AddinAPI;
using AddinInterfaces.Interfaces;
using DotNetUtils;
using ExcelExtensions;

namespace AddinExcelMenu.MenuHandlers.DynamicRanges
{
    [MenuHandler(Names = new string[] { "dynamic_ranges_add_menu", "dynamic_ranges_add_menu_connect" })]
    public class DynamicRangesViewAddWithSelection : DynamicRangesViewAddBase
    {
        protected override AnalyticsData Analytics(ICallContext context)
        {
            return new AnalyticsDataExcel(AnalyticsConstants.DYNAMIC_RANGE_ADD_MENU, context);
        }

        protected override Microsoft.Office.Interop.Excel.Range GetRange(ICallContext context)
        {
            // If the selection cannot be read as a Range, the error is logged and null is
            // returned, giving the same schema as the ribbon variant.
            try
            {
                return (Microsoft.Office.Interop.Excel.Range)context.RunningApp.App.AsExcelApp().Selection;
            }
            catch (System.Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, nameof(GetRange), null);
            }

            return null;
        }
    }
}
