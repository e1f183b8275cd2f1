using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AddinInterfaces.Interfaces;
using AddinInterfaces.AgentChannels;
using AddinInterfaces.AgentChannels.Models;
using AddinAPI;
using Excel = Microsoft.Office.Interop.Excel;
using ExcelExtensions;

namespace AddinMenu.MenuHandlers.Agent
{
    /// <summary>
    /// <c>agent.read_range</c> — reads a range and returns its values AND
    /// formulas as jagged object[][] (JSON-friendly; raw typed values kept, no CSV
    /// lossiness). Classifies <c>=DR.Get*</c> formulas as connected sources and
    /// emits paging cursors. Does NOT trigger a recalc.
    /// </summary>
    [MenuHandler(Names = new string[] { "agent.read_range" })]
    public class ReadRangeCommand : MenuHandlerBase
    {
        // This limits the number of source pointers per page, whatever the size of the page.
        private const int MaxSources = 200;
        private const int MaxLabelChars = 120;

        public override System.Drawing.Bitmap GetBitmap(ICallContext context) { return null; }
        public override string GetLabel(ICallContext context) { return "agent.read_range"; }

        public override Task Do(ICallContext context)
        {
            string address = AgentParams.Required(context, "cellAddress");
            string sheetName = AgentParams.Optional(context, "sheetName", null);

            var wb = (Excel.Workbook)context.RunningApp.Document;
            // A named sheet is looked up by name. Otherwise the active sheet is used, and the cast
            // gives null when the active sheet is not a worksheet.
            Excel.Worksheet ws = (!string.IsNullOrWhiteSpace(sheetName))
                ? (Excel.Worksheet)wb.Sheets[sheetName]
                : (wb.ActiveSheet as Excel.Worksheet);

            Excel.Range range = ws.Range[address];

            // Clip the address to this sheet's used range; an address that
            // resolves outside the data returns a shaped empty result.
            Excel.Range used = ws.UsedRange;
            // Intersect returns null when the two ranges share no cells. That null sends an
            // address outside the data to the empty result instead of reading it.
            Excel.Range region = (used != null) ? ws.Application.Intersect(range, used) : null;
            if (region == null)
            {
                context.Agent.Result = EmptyResult(wb.Name, ws.Name, range.TryGetAddress());
                return Task.CompletedTask;
            }

            // One COM round trip for the whole block. Guard the POPULATED-cell
            // count of the clipped region first, capped at 500,000 — beyond which
            // the caller must narrow the range or read it in blocks.
            const long MaxCells = 500000L;

            object cellCount = region.CountLarge;
            // CountLarge comes back as a boxed object and not an int. The dynamic comparison lets
            // it be compared with the long limit whatever numeric type the box holds.
            if ((dynamic)cellCount > MaxCells)
            {
                throw new AgentRequiredParamException("cellAddress",
                    string.Format("range '{0}' resolves to {1} populated cells (max {2}); narrow it or read it in smaller blocks",
                        address, cellCount, MaxCells));
            }

            // paging — the pager returns only the slice for the requested cursor
            var values = AgentGridConvert.ToJagged(AgentGridConvert.AsGrid(region.Value2));
            var formulas = AgentGridConvert.ToJagged(AgentGridConvert.AsGrid(region.Formula));
            // The column count goes to the pager with the jagged grids so it can turn a cell
            // budget into a number of whole rows.
            int columnCount = region.Columns.Count;

            var page = GridPager.Slice(values, formulas, columnCount,
                AgentParams.Optional(context, "cursor", null),
                AgentParams.Optional(context, "maxCells", null));

            // The page's rows are numbered from zero, so the cursor is added to the region's first
            // row to give sheet-absolute addresses. Columns need no offset because each page keeps
            // every column.
            object rows = ExtractDrGetSources(ws.Name, page.Formulas, region.Row + page.Cursor, region.Column);

            context.Agent.Result = new
            {
                fileName = wb.Name,
                sheetName = ws.Name,
                address = region.TryGetAddress(),
                rows = region.Rows.Count,
                columns = columnCount,
                cursor = page.Cursor,
                returnedRows = page.ReturnedRows,
                nextCursor = page.NextCursor,
                truncated = page.Truncated,
                // trimmed page: only this page's slice (a strict subset of the range)
                values = page.Values,
                formulas = page.Formulas,
                sources = rows
            };
            return Task.CompletedTask;
        }

        /// <summary>
        /// Shaped empty result for a stale/non-intersecting address: zero rows,
        /// never a null Value2 or an exception, so the agent gets a safe answer.
        /// </summary>
        private static object EmptyResult(string fileName, string sheetName, string address)
        {
            // This has the same field names as the normal result, so callers can read zero rows
            // without a separate code path.
            return new
            {
                fileName = fileName,
                sheetName = sheetName,
                address = address,
                rows = 0,
                columns = 0,
                cursor = 0,
                returnedRows = 0,
                nextCursor = (int?)null,
                truncated = false,
                values = new object[0][],
                formulas = new object[0][],
                sources = new List<AgentCommandSource>()
            };
        }

        /// <summary>
        /// From the PAGE-ONLY formula slice (never re-scans the whole region),
        /// finds cells whose formula contains a DR.Get* call
        /// (DR.Get, DR.GetRange, DRGet...) and lists them as source pointers. A
        /// fixed cap bounds the work even when a whole column matches. Never
        /// tests these connections.
        /// </summary>
        private static List<AgentCommandSource> ExtractDrGetSources(
            string sheetName, object[][] pageFormulas,
            int firstRow, int firstCol)
        {
            var rows = new List<AgentCommandSource>();
            // A missing formula slice yields an empty list and not null.
            if (pageFormulas == null) return rows;

            // The cap is tested in both loops, so scanning stops at the 200th match and does not
            // finish the current row.
            for (int r = 0; r < pageFormulas.Length && rows.Count < MaxSources; r++)
            {
                var row = pageFormulas[r];
                if (row == null) continue;
                for (int c = 0; c < row.Length && rows.Count < MaxSources; c++)
                {
                    string f = row[c] as string;
                    if (string.IsNullOrEmpty(f)) continue;
                    // Both spellings are matched without regard to case. Any formula that merely
                    // contains the text counts, including a reference inside a larger expression.
                    if (f.IndexOf("DR.Get", StringComparison.OrdinalIgnoreCase) >= 0
                        || f.IndexOf("DRGet", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        rows.Add(new AgentCommandSource
                        {
                            Type    = "dr_get_ref",
                            Sheet   = sheetName,
                            Address = A1(firstRow + r, firstCol + c),
                            // bounded label: the formula text, truncated
                            Label   = (f.Length > MaxLabelChars) ? f.Substring(0, MaxLabelChars) : f
                        });
                    }
                }
            }
            return rows;
        }

        private static string A1(int row, int col)
        {
            string letters = string.Empty;
            while (col > 0)
            {
                // Bijective base 26 with no zero digit: column 28 gives rem 1 ('B'), then col
                // becomes (28 - 1 - 1) / 26 = 1, giving 'A', so "AB". Column 26 gives rem 25
                // ('Z'), then col becomes 0, so "Z".
                int rem = (col - 1) % 26;
                letters = (char)('A' + rem) + letters;
                col = (col - rem - 1) / 26;
            }
            return letters + row;
        }
    }
}
