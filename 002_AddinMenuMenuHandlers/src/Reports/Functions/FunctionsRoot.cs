using AddinAPI;
using AddinInterfaces.Interfaces;
using System.Drawing;
using System.Threading.Tasks;

namespace AddinMenu.MenuHandlers.Reports.Functions
{
    /// <summary>
    /// The functions menu of the ribbon and of the cell, table and page-preview context menus; no action.
    /// </summary>
    [MenuHandler(Names = new[] { "functions_ribbon", "report_functions_menu", "report_functions_table_menu", "report_functions_page_preview_menu" })]
    public class FunctionsRoot : ReportBase
    {
        // A grouping entry only; its child items carry the actions.
        public override async Task Do(ICallContext context)
        {
        }

        public override Bitmap GetBitmap(ICallContext context)
        {
            return Properties.Resources.Functions_32x32;
        }

        public override string GetLabel(ICallContext context)
        {
            return Ctrl.RM.GetString("FunctionsButton");
        }

        public override bool IsVisible(ICallContext context)
        {
            return IsVisibleByRole();
        }
    }
}
