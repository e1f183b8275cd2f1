/*
 * Writes drill-down results into new worksheets of an Excel workbook. HandleSingleResponse covers
 * one operand. If the operand has no rows, it writes a header and message lines; otherwise it
 * reorders the columns and passes the data to RenderData. HandleMultipleResponses turns a merged
 * model into a styled Excel table. That table starts at row 3, under the header and metadata. Both
 * methods store the new sheet in drillDownContext.DrillDownDataSheet, and every later write reads
 * it, so the sheet must be added first.
 */
#region Usings

using System;
using System.Linq;
using System.Threading.Tasks;
using ExcelExtensions;
using System.Windows.Forms;
using AddinInterfaces.Models;
using DotNetUtils;
using Talvezo.DotNet.WinUtils;
using Microsoft.Office.Interop.Excel;

#endregion Usings

namespace AddinMenu.MenuHandlers.DrillDown
{
    public abstract partial class DrillDownBase : MenuHandlerBase
    {
        protected virtual async Task HandleSingleResponse(DrillDownContext drillDownContext, Workbook wb, DrillDownModel operand, int originalTemplateId, DrillDownDimensions allDimensions)
        {
            var tabName = DrillDownSheetNames.ForOperand(_drillDownPrefix, operand.TabName);
            // A null table and a table with zero rows are treated alike: the tab gets only a
            // header and explanatory text, and RenderData is skipped.
            if (operand.DT == null || operand.DT.Rows.Count == 0)
            {
                LogHelper.Info($"DrillDown operand tab {operand.OperandMetricId}: no rows (failed={operand.OperandFailed})");
                drillDownContext.DrillDownDataSheet = wb.AddUniqueSheet(tabName, (_Worksheet)wb.ActiveSheet, true);
                WriteDrillHeader(drillDownContext, originalTemplateId, allDimensions);
                var message = EmptyOperandTabLines(operand,
                    Ctrl.RM.GetString("DrillDownNoRecordsWarn"),
                    EmptyOperandNote,
                    Ctrl.RM.GetString("ErrorBuildingDrillDownError") + " " + Ctrl.RM.GetString("CheckTalveZoRibbonWarn"));
                // Message lines go down column A from row 3, so with three lines they fill A3, A4
                // and A5.
                for (var line = 0; line < message.Count; line++)
                {
                    drillDownContext.DrillDownDataSheet.Cells[3 + line, 1] = message[line];
                }

                return;
            }

            // Columns are renamed and ordered on the DataTable before rendering, so the rendered
            // sheet uses the new names and order.
            RenameAndOrderColumns(operand.DT, drillDownContext);
            await RenderData(context, wb, drillDownContext, operand, originalTemplateId, allDimensions, tabName);
        }

        protected override async Task HandleMultipleResponses(DrillDownContext drillDownContext, Workbook wb, DrillDownModel mergedModel, string? sheetBaseName, int originalTemplateId, DrillDownDimensions allDimensions)
        {
            // wait 1 ms to increase time imported after the system was already up and available to ensure the spread sheet will be able to accept data, otherwsie data will be entered into a5
            await Task.Delay(1);
            Range range;
            // the abstract class should not contain the functionality of file save, so this is should move to the inheriting classes, but for now the way they call this virtual functions its a bit hard
            // so we do it this way if its drill down 
            if (!OnBeforeDataSheetCreated(drillDownContext))
            {
                LogHelper.Info("User cancelled drill down or returned false");
                return;
            }

            drillDownContext.DrillDownDataSheet = wb.AddUniqueSheet(sheetBaseName ?? _drillDownPrefix, (_Worksheet)wb.ActiveSheet, true);
            CreateSheetsHeader(mergedModel, drillDownContext);

            BuildDrillDownMetaData(context, originalTemplateId, drillDownContext, mergedModel, allDimensions);

            // The returned patch is a count of extra columns to the right of the data; it widens
            // the table range and decides whether columns get hidden below.
            var patch = FillEmptyFields(drillDownContext, 3, mergedModel.DT.Columns.Count, mergedModel);

            // Row 3 is the header row and the data follows it; with 10 rows, 4 columns and patch 2
            // the range is A3:F13.
            range = drillDownContext.DrillDownDataSheet.Range[drillDownContext.DrillDownDataSheet.Cells[3, 1], drillDownContext.DrillDownDataSheet.Cells[3 + mergedModel.DT.Rows.Count, mergedModel.DT.Columns.Count + patch]];

            // Only row 3, the header, gets the custom fill and white font.
            var usedRange = drillDownContext.DrillDownDataSheet.Range[drillDownContext.DrillDownDataSheet.Cells[3, 1], drillDownContext.DrillDownDataSheet.Cells[3, mergedModel.DT.Columns.Count + patch]];
            usedRange.Interior.Color = _drColor;
            usedRange.Font.Color = _colorWhite;

            ListObject oTable;
            // xlYes makes Excel take the first row of the range as the table's headers.
            oTable = drillDownContext.DrillDownDataSheet.ListObjects.Add(XlListObjectSourceType.xlSrcRange, range,
                                                              Type.Missing, XlYesNoGuess.xlYes, Type.Missing);
            LogHelper.Info($"Table name is {oTable.Name}, range={oTable.DataBodyRange.TryGetAddress()}");
            oTable.TableStyle = "TableStyleMedium6";
            range.EntireColumn.AutoFit();
            range.EntireColumn.WrapText = false;
            // The table name is kept in the context so later steps can find the table on the
            // sheet.
            drillDownContext.TableNameDataRange = oTable.Name;
            // A failure while hiding columns is logged and does not stop the remaining steps.
            try
            {
                if (patch > 0)
                {
                    Range reng = drillDownContext.DrillDownDataSheet.Range[drillDownContext.DrillDownDataSheet.Cells[3, mergedModel.DT.Columns.Count + 1], drillDownContext.DrillDownDataSheet.Cells[3, mergedModel.DT.Columns.Count + 1 + patch]];
                    LogHelper.Info($"Trying to hide following columns {reng.TryGetAddress()}");
                    reng.EntireColumn.Hidden = true;
                }
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, "Try to hide empty fields.");
            }

            // This hook runs after the table exists, and ApplyFormatting then formats that same
            // table.
            OnAfterDataSheetCreated(drillDownContext);
            ApplyFormatting(oTable, mergedModel);


        }
    }
}
