/*
 * Root entry for the vertical analysis and page-preview menus, registered under five names; its
 * click does nothing. It supplies an icon and a localized label, and takes its enabled state and
 * protection-based tooltip from AnalysisBase.
 */
using System.Drawing;
using System.Threading.Tasks;
using AddinAPI;
using AddinInterfaces.Interfaces;
using AddinMenu.Properties;

namespace AddinMenu.MenuHandlers.Analysis
{
    // ReSharper disable once IdentifierTypo
    [MenuHandler(Names = new[]
    {
        "vertical_analysis_root", "vertical_analysis_menu_root", "vertical_analysis_page_preview_menu_root",
        "analysis_page_preview_menu", "vertical_analysis_table_menu_root"

    })]
    public class AnalysisVerticalMenu : AnalysisBase
    {
        public override async Task Do(ICallContext context)
        {
        }

        public override Bitmap GetBitmap(ICallContext context)
        {
            return Resources.Contribution_32x32;
        }

        public override string GetLabel(ICallContext context)
        {
            return Ctrl.RM.GetString("AnalysisButton");
        }
    }
}
