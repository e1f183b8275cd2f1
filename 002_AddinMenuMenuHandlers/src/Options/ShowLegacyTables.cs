/*
 * After the user confirms, scans the list objects of every worksheet and looks each one up among
 * the context's widget tables by name. For each widget table whose config is still type_1, it
 * makes the sheet visible and colors its tab blue violet. A closing message reports the count and
 * tells the user to run Upgrade ExTable on each marked sheet. Everything runs synchronously, and
 * the method returns a completed task.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using AddinAPI;
using AddinInterfaces.Interfaces;
using DotNetUtils;
using ExcelExtensions;
using Microsoft.Office.Interop.Excel;
using System.Windows.Forms;
using AddinInterfaces.Models;

namespace AddinMenu.MenuHandlers.Options
{
    [MenuHandler(Names = new[] { "show_legacy_tables" })]
    public class ShowLegacyTables : MenuHandlerBase
    {
        public override Task Do(ICallContext context)
        {
            LogHelper.Info(nameof(ShowLegacyTables));
            try
            {
                // No table is modified here; only sheet visibility and tab color change, and only
                // after the user answers Yes.
                var res = MessageBox.Show($"This process will unhide and set blue violet color to sheets having legacy extables implementation. No changes to tables would be performed.\r\nClick 'Yes' to continue.", "Question",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Information);

                if (res != DialogResult.Yes)
                    return Task.CompletedTask;

                var workbook = context.RunningApp.Document.AsWorkbook();

                int counter = 0;
                foreach (var sheetTmp in workbook.Worksheets)
                {
                    // The try is per sheet, so an error on one sheet is logged and the scan
                    // continues with the next one.
                    try
                    {
                        var sheet = sheetTmp.AsWorksheet();
                        LogHelper.Info($"Checking sheet {sheet.Name}");
                        foreach (ListObject listObj in sheet.ListObjects)
                        {
                            LogHelper.Info($"Checking table {listObj.Name}");
                            // check if table name is a table name for a widget and is of a legacy type
                            var wg = Ctrl.WP.Widgets.For(context).GetTableByName(listObj.Name);
                            if (wg != null)
                            {
                                // the first table version is the legacy one
                                if (wg.Config.TableVersion == TableVersion.type_1)
                                {
                                    LogHelper.Info($"Found legacy table {listObj.Name}");
                                    // set the color, to mark that this is a legacy table
                                    sheet.Tab.Color = ColorTranslator.ToOle(System.Drawing.Color.BlueViolet);
                                    // make it visible
                                    sheet.Visible = XlSheetVisibility.xlSheetVisible;
                                    // The counter counts tables, not sheets; a sheet with two
                                    // legacy tables adds 2 and is recolored twice.
                                    counter++;
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        ex.LogExceptionError($"{nameof(ShowLegacyTables)} - inner loop");
                    }
                }

                // show some msg
                if (counter > 0)
                {
                    // Any count above zero produces this guidance message; otherwise the user is
                    // told there is nothing to do.
                    MessageBox.Show($"Found {counter} legacy table implementations. The sheets are set visible and the color was set to blue violet.\r\nPlease do following:\r\n1.Select the sheet you want to upgrade.\r\n2. In menu click Help->Dev Options->Legacy Tables->Upgrade ExTable.\r\n3. Repeat for each sheet", "Info",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else
                {
                    MessageBox.Show("No legacy table implementations are found. Nothing to do.", "Info",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                }

            }
            catch (Exception ex)
            {
                // Errors outside the per-sheet loop, such as failing to get the workbook, are
                // logged and the message boxes are skipped.
                ex.LogExceptionError(nameof(ShowLegacyTables));
            }
            finally
            {
                Ctrl.UI.EndOperation();
            }

            return Task.CompletedTask;
        }

        public override Bitmap GetBitmap(ICallContext context)
        {
            return null;
        }

        public override string GetLabel(ICallContext context)
        {
            return "Show Legacy Tables";
        }

        public override bool IsEnabled(ICallContext context)
        {
            return true;
        }

        public override bool IsLoggedOutVisible(ICallContext context)
        {
            return true;
        }
    }
}
