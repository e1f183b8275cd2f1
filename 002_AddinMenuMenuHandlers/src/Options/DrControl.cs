/*
 * Toggles the visibility of the workbook's storage sheet, the sheet named by
 * Ctrl.DataStorage.StorageContainerName. If it is hidden in any way it becomes visible and
 * selected; if it is visible it becomes very hidden. The menu entry is disabled for CSV files.
 */
using AddinAPI;
using AddinInterfaces.Interfaces;
using DotNetUtils;
using Talvezo.DotNet.WinUtils;
using ExcelExtensions;
using Microsoft.Office.Interop.Excel;
using System;
using System.Drawing;
using System.Threading.Tasks;
using Worksheet = Microsoft.Office.Interop.Excel.Worksheet;

namespace AddinMenu.MenuHandlers.Options
{
    [MenuHandler(Names = new[] { "toggle_dr_control" })]
    public class DrControl : MenuHandlerBase
    {
        public override async Task Do(ICallContext context)
        {
            LogHelper.Info("toggle_dr_control");
            // Analytics are sent before the try block, so every click is tracked even when the
            // sheet is missing or the toggle fails.
            SendTrackAnalytics(context, AnalyticsConstants.DR_CONTROL);
            try
            {
                var wb = context.RunningApp.Document.AsWorkbook();
                Worksheet controlSheet = wb.GetSheet(Ctrl.DataStorage.StorageContainerName);
                if (controlSheet == null)
                {
                    LogHelper.Info("Control sheet does not exists.");
                    return;
                }

                // Both hidden and very hidden count as not visible here, so either state is
                // revealed by one click.
                if (controlSheet.Visible != XlSheetVisibility.xlSheetVisible)
                {
                    // unhide it
                    controlSheet.Visible = XlSheetVisibility.xlSheetVisible;
                    controlSheet.SafeSelect();
                }
                else
                {
                    // hide it
                    controlSheet.Visible = XlSheetVisibility.xlSheetVeryHidden;
                }
            }
            catch (Exception ex)
            {
                // Errors are logged under the handler name and swallowed, leaving the sheet in
                // whatever state it had reached.
                ex.LogExceptionError("toggle_dr_control");
            }
        }

        public override Bitmap GetBitmap(ICallContext context)
        {
            return null;
        }

        public override string GetLabel(ICallContext context)
        {
            return "Dr Control";
        }

        public override bool IsEnabled(ICallContext context)
        {
            // The file path decides enablement, so the toggle is unavailable for workbooks opened
            // from CSV files.
            return !ExcelUtils.IsCsvFile(context.FilePath);
        }

        public override bool IsLoggedOutVisible(ICallContext context)
        {
            return true;
        }
    }
}
