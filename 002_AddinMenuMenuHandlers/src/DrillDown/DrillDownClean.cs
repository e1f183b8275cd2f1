/*
 * Menu command that removes drill-down result sheets from the active workbook. Do collects every
 * worksheet whose name contains either drill-down prefix, ignoring case, and asks the user to
 * confirm, showing how many sheets matched. On Yes it sends an analytics event and deletes each
 * sheet with Excel alerts turned off. A sheet that fails to delete is logged and the loop moves on
 * to the next one. Any other exception is shown as an error message, and EndOperation runs in
 * finally on every path that enters the try.
 */
using ExcelExtensions;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using DotNetUtils;
using Excel = Microsoft.Office.Interop.Excel;
using AddinAPI;
using AddinInterfaces.Interfaces;
using AddinMenu.Properties;

namespace AddinMenu.MenuHandlers.DrillDown
{
    [MenuHandler(Names = new string[] { "drilldown_clean", "drilldown_clean_menu", "drilldown_clean_table_menu", "drilldown_clean_preview_menu", "drilldown_clean_connect" })]
    public class DrillDownClean : DrillDownBase
    {
        public override async Task Do(ICallContext context)
        {
            // When an operation is already running or loading, this return happens before the try,
            // so EndOperation is not called here.
            if (IsRunningOrLoading(context))
            {
                return;
            }
            try
            {
                var sheets = context.RunningApp.Document.AsWorkbook().Worksheets;
                if (sheets == null || sheets.Count == 0)
                {
                    return;
                }
                var lst = new List<object>();
                // Matches are gathered before anything is deleted so the confirmation can report
                // the full count first.
                foreach (Excel._Worksheet sheet in sheets)
                {
                    if (sheet.Name.ContainsNoCase(Ctrl.DrillDownAPI.SheetPrefix) ||
                        sheet.Name.ContainsNoCase(Ctrl.DrillDownAPI.PivotSheetPrefix))
                    {
                        lst.Add(sheet);
                    }
                }

                if (lst.Count > 0)
                {
                    var answer = MessageBox.Show(string.Format(Ctrl.RM.GetString("DeleteDrillTabsConfirm"), lst.Count), Ctrl.RM.GetString("TalveZo"), MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                    if (answer != DialogResult.Yes)
                    {
                        return;
                    }

                    SendTrackAnalytics(context, AnalyticsConstants.DRILL_DOWN_CLEAN);
                    var xla = context.RunningApp.App.AsExcelApp();
                    // Turning alerts off keeps Excel from asking about each sheet it deletes; they
                    // are switched back on once the loop finishes.
                    xla.DisplayAlerts = false;
                    foreach (Excel._Worksheet ws in lst)
                    {
                        try
                        {
                            ws.Delete();
                        }
                        catch (Exception e)
                        {
                            // Catching each sheet's failure separately lets the remaining sheets
                            // still be deleted.
                            ExceptionUtils.LogExceptionError(e, "Delete sheet.");
                        }
                    }

                    xla.DisplayAlerts = true;
                }
            }
            catch (Exception e)
            {
                Ctrl.Alerts.ErrorMessage(e.Message);
            }
            finally
            {
                Ctrl.UI.EndOperation();
            }
        }

        public override Bitmap GetBitmap(ICallContext context)
        {
            return Resources.Clear_32x32;
        }

        public override string GetLabel(ICallContext context)
        {
            return Ctrl.RM.GetString("DeleteDrillTabs");
        }
    }
}
