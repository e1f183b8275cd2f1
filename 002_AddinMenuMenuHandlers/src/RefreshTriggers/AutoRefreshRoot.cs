/*
 * Acts as a ribbon root for auto-refresh: Do is empty, so the entry only supplies its icon and
 * label, and it is shown only for a valid file in new-functions mode.
 */
using AddinAPI;
using AddinInterfaces.Interfaces;
using DotNetUtils;
using ExcelExtensions;
using Microsoft.Office.Interop.Excel;
using System.Threading.Tasks;
using AddinMenu.Properties;

namespace AddinMenu.MenuHandlers.RefreshTriggers;

[MenuHandler(Names = new[] { "auto_refresh_ribbon" })]
public class AutoRefreshRoot : Reports.ReportBase
{
    public override async Task Do(ICallContext context)
    {
    }

    public override System.Drawing.Bitmap GetBitmap(ICallContext context)
    {
        return Resources.Refresh_32x32;
    }

    public override string GetLabel(ICallContext context)
    {
        return Ctrl.RM.GetString("AutoRefreshButton");
    }

    public override bool IsVisible(ICallContext context)
    {
        // The && short-circuits, so the mode check is skipped whenever the file is not valid.
        return this.IsValidFile(context) && Ctrl.WP.IsNewFunctionsMode(context);
    }
}
