/*
 * Answers the agent.get_selection command by reporting the active workbook, sheet, selection and
 * active cell, plus one page of the selection's values and formulas. The selection is clipped to
 * the used range, read as two parallel grids, and paged by GridPager.Slice using the optional
 * cursor and maxCells parameters. Paging results land in locals that default to empty, and
 * everything is stored in context.Agent.Result. The work runs synchronously, so the returned task
 * is already complete.
 */
using System.Threading.Tasks;
using System.Drawing;
using AddinAPI;
using AddinInterfaces.AgentChannels;
using AddinInterfaces.Interfaces;
using ExcelExtensions;
using Microsoft.Office.Interop.Excel;

namespace AddinMenu.MenuHandlers.Agent
{
    [MenuHandler(Names = new[] { "agent.get_selection" })]
    public class GetSelectionCommand : MenuHandlerBase
    {
        public override Bitmap GetBitmap(ICallContext context) => null;

        public override string GetLabel(ICallContext context) => "agent.get_selection";

        public override Task Do(ICallContext context)
        {
            Workbook wb = (Workbook)context.RunningApp.Document;
            Worksheet ws = wb.ActiveSheet as Worksheet;

            // When the selection is not a cell range, for example a chart, the cast gives null and
            // no grid is read.
            Range selection = context.RunningApp.App?.AsExcelApp()?.Selection as Range;
            Range activeCell = context.RunningApp.Cell as Range;

            object[][] values = null;
            object[][] formulas = null;
            int cursor = 0, returned = 0, totalRows = 0, totalColumns = 0;
            int? nextCursor = null;
            bool truncated = false;

            if (selection != null)
            {
                try
                {
                    // Clipping keeps whole-column selections small: selecting column A on a sheet
                    // whose used range is A1:C10 yields A1:A10.
                    Range clipped = ws?.UsedRange != null
                        ? ((Application)ws.Application).Intersect(selection, ws.UsedRange)
                        : selection;

                    // A null intersection or more than 500,000 cells skips reading, leaving the
                    // grids null and the counts at zero.
                    if (clipped != null && clipped.CountLarge <= 500000)
                    {
                        // Both grids come from the same clipped range, so values and formulas line
                        // up cell for cell.
                        var valueGrid = AgentGridConvert.ToJagged(AgentGridConvert.AsGrid(clipped.Value2));
                        var formulaGrid = AgentGridConvert.ToJagged(AgentGridConvert.AsGrid(clipped.Formula));
                        totalRows = clipped.Rows.Count;
                        totalColumns = clipped.Columns.Count;

                        var page = GridPager.Slice(valueGrid, formulaGrid, totalColumns,
                            AgentParams.Optional(context, "cursor"),
                            AgentParams.Optional(context, "maxCells"));

                        values = page.Values;
                        formulas = page.Formulas;
                        cursor = page.Cursor;
                        returned = page.ReturnedRows;
                        nextCursor = page.NextCursor;
                        truncated = page.Truncated;
                    }
                }
                catch
                {
                    // Any COM or paging failure still produces a result, just without grids.
                    values = null;
                    formulas = null;
                }
            }

            context.Agent.Result = new
            {
                workbookName = wb.Name,
                activeSheetName = ws?.Name,
                selectionAddress = TryGetAddress(selection),
                activeCellAddress = TryGetAddress(activeCell),
                activeCellValue = (object)activeCell?.Value2,
                activeCellFormula = activeCell?.Formula as string,
                totalRows,
                totalColumns,
                cursor,
                returnedRows = returned,
                nextCursor,
                truncated,
                values,
                formulas
            };

            return Task.CompletedTask;
        }

        // Turns an address lookup failure into null so one bad range cannot stop the whole result.
        private static string TryGetAddress(Range range)
        {
            try
            {
                return range?.TryGetAddress();
            }
            catch
            {
                return null;
            }
        }
    }
}
