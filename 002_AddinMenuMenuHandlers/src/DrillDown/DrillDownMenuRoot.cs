/*
 * Ribbon root entry for the drill-down menus. Do does nothing; the class only supplies the icon,
 * label, enabled state and tooltip. The entry is enabled for a valid file that is not loading and
 * is not a CSV file. The tooltip explains the CSV case first, then the generic disabled case.
 */
using AddinAPI;
using AddinInterfaces.Interfaces;
using Talvezo.DotNet.WinUtils;
using System.Drawing;
using System.Threading.Tasks;
using AddinMenu.Properties;

namespace AddinMenu.MenuHandlers.DrillDown
{
    [MenuHandler(Names = new string[]
    {
        "drill_down_root_ribbon",
        "drill_down_root_ribbon_menu",
        "drill_down_root_ribbon_table_menu",
        "drill_down_root_ribbon_preview_menu"
    })]
    public class DrillDownMenuRoot : DrillDownBase
    {
        public override async Task Do(ICallContext context)
        {
        }

        public override Bitmap GetBitmap(ICallContext context)
        {
            return Resources.Drilldown_48x48;
        }

        public override string GetLabel(ICallContext context)
        {
            return Ctrl.RM.GetString("DrillDownButton");
        }

        public override bool IsEnabled(ICallContext context)
        {
            // .Result waits synchronously for the async validity check, because IsEnabled must
            // return a plain bool.
            return IsValidFileAndNotLoading(context).Result && !ExcelUtils.IsCsvFile(context.FilePath);
        }

        public override string GetToolTip(ICallContext context)
        {
            // CSV is checked before IsEnabled so that CSV files get their specific tooltip rather
            // than the generic disabled one.
            if (ExcelUtils.IsCsvFile(context.FilePath))
            {
                return Ctrl.RM.GetString("CSVFileNotSupportedTooltip");
            }

            if (!IsEnabled(context))
            {
                return Ctrl.RM.GetString("DisabledFileboxTooltip");
            }

            return base.GetToolTip(context);
        }
    }
}
