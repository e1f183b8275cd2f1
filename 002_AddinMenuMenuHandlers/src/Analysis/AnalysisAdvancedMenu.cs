/*
 * Ribbon and menu entry, registered under three handler names, whose click does nothing. It
 * supplies a 48- or 32-pixel icon depending on high DPI, a localized label and a tooltip, and
 * takes its enabled state from the inherited IsEnabled.
 */
using System.Drawing;
using System.Threading.Tasks;
using AddinAPI;
using AddinInterfaces.Interfaces;
using AddinMenu.Properties;
using Talvezo.DotNet.WinUtils;

namespace AddinMenu.MenuHandlers.Analysis
{
    [MenuHandler(Names = new[] { "analysis_ribbon", "analysis_menu", "analysis_table_menu" })]
    public class AnalysisAdvancedMenu : AnalysisBase
    {
        public override async Task Do(ICallContext context)
        {
        }

        public override Bitmap GetBitmap(ICallContext context)
        {
            return IsHighDPI ? Resources.Analysis_48x48 : Resources.Analysis_32x32;
        }

        public override string GetLabel(ICallContext context)
        {
            return Ctrl.RM.GetString("AnalysisAdvancedButton");
        }

        public override string GetToolTip(ICallContext context)
        {
            // CSV is tested before IsEnabled, which also fails for CSV files, so the user sees the
            // specific reason rather than the generic disabled text.
            if (ExcelUtils.IsCsvFile(context.FilePath))
                return Ctrl.RM.GetString("CSVFileNotSupportedTooltip");

            if (!IsEnabled(context))
                return Ctrl.RM.GetString("DisabledFileboxTooltip");

            return base.GetToolTip(context);
        }
    }
}
