/*
 * Toggles how the drill-down template sheets are hidden in the active workbook, picking the sheets
 * by a name prefix from Ctrl.DrillDownAPI. The menu command is enabled for any file that is not a
 * CSV and stays visible when logged out.
 */
using AddinAPI;
using AddinInterfaces.Interfaces;
using DotNetUtils;
using Talvezo.DotNet.WinUtils;
using Excel = Microsoft.Office.Interop.Excel;
using ExcelExtensions;
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Linq;

namespace AddinMenu.MenuHandlers.Options
{
  [MenuHandler(Names = new string[] { "toggle_drill_down_favorites" })]
  public class DrillDownFavoritesToggle : MenuHandlerBase
  {
    public override async Task Do(ICallContext context)
    {
      LogHelper.Info($"Start -> DrillDownFavoritesToggle");
      try
      {
        Excel.Workbook workbook = context.RunningApp.Document.AsWorkbook();
        if (workbook != null)
        {
          var favoritesSheets = workbook.Sheets.GetSheetsStartWithString(Ctrl.DrillDownAPI.TableTemplatePrefix).ToList();
          // If even one matching sheet is visible or only plainly hidden, all are made very
          // hidden. Only when every one is already very hidden are they switched to plain hidden.
          // With no matching sheets, Any is false and ForEach changes nothing.
          if (favoritesSheets.Any(x => x.Visible != Excel.XlSheetVisibility.xlSheetVeryHidden))
          {
            favoritesSheets.ForEach(x => x.Visible = Excel.XlSheetVisibility.xlSheetVeryHidden);
          }
          else
          {
            // Plain hidden rather than visible, so the user can bring sheets back through Excel's
            // Unhide command, which very hidden sheets do not appear in.
            favoritesSheets.ForEach(x => x.Visible = Excel.XlSheetVisibility.xlSheetHidden);
          }
        }
        LogHelper.Debug($"End -> DrillDownFavoritesToggle");
      }
      catch (Exception ex)
      {
        ExceptionUtils.LogExceptionError(ex, $"DrillDownFavoritesToggle -> Do", (Microsoft.Extensions.Logging.ILogger)null, true);
      }
    }

    public override Bitmap GetBitmap(ICallContext context)
    {
      return null;
    }

    public override string GetLabel(ICallContext context)
    {
      return "Drill down favorites";
    }

    public override bool IsEnabled(ICallContext context)
    {
      return !context.FilePath.IsCsvFile();
    }

    public override bool IsLoggedOutVisible(ICallContext context)
    {
      return true;
    }
  }
}
