using AddinInterfaces.AgentChannels;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Widgets;
using Microsoft.Office.Interop.Excel;
using ExcelExtensions;

namespace AddinMenu.MenuHandlers.Agent
{
    /// <summary>
    /// Shared "where does this table go" logic for the agent endpoints that place an Excel Table:
    /// resolving the requested/active/fresh sheet and anchor cell, and applying the shared
    /// anchor rejection.
    /// </summary>
    internal static class AgentExcelTablePlacement
    {
        internal const string AnchorRejectionReason = "cellAddress is required when sheetName is given, so the table has an explicit anchor (otherwise it could overwrite existing cells)";

        /// <summary>True when an explicit sheet is given without an explicit anchor (see <see cref="AnchorRejectionReason"/>).</summary>
        internal static bool IsAnchorRejected(ICallContext context)
        {
            // A blank or whitespace-only sheetName counts as absent, so nothing is rejected and
            // Place falls back to the active or a new sheet.
            if (string.IsNullOrWhiteSpace(AgentParams.Optional<string>(context, "sheetName")))
            {
                return false;
            }

            // Only presence of cellAddress is checked; its value is not read, because Place
            // anchors at the active cell either way.
            return !AgentParams.TryGet(context, "cellAddress", out string _);
        }

        /// <summary>
        /// Result of Place; Sheet and Address are filled only when nothing was rejected.
        /// </summary>
        internal sealed class Outcome
        {
            public bool Created { get; set; }
            public string Sheet { get; set; }
            public string Address { get; set; }
            public string Error { get; set; }
            /// <summary>True when the request itself was invalid (e.g. an explicit sheet without an explicit anchor) — a caller error, not a render failure the way a false <see cref="Created"/> is.</summary>
            public bool Rejected { get; set; }

            internal static Outcome Reject(string error) => new Outcome { Created = false, Rejected = true, Error = error };
        }

        /// <summary>
        /// Resolves the target sheet/anchor and renders <paramref name="widget"/> there:
        /// explicit sheet, or (the caller's optional <c>cellAddress</c>) the active sheet,
        /// or (neither) a freshly named sheet; the table is anchored at the active cell.
        /// Rejects an explicit <c>sheetName</c> without an explicit <c>cellAddress</c> — see
        /// <see cref="IsAnchorRejected"/>.
        /// </summary>
        internal static Outcome Place(ControlObjects ctrl, ICallContext context, Widget widget)
        {
            string addSheetName = AgentParams.Optional<string>(context, "sheetName");
            bool hasExplicitCell = AgentParams.TryGet(context, "cellAddress", out string parsedCell);

            // Must run before any sheet is created or selected, so a rejected request leaves the
            // workbook unchanged.
            if (!string.IsNullOrWhiteSpace(addSheetName) && !hasExplicitCell)
            {
                return Outcome.Reject(AnchorRejectionReason);
            }

            string sheetName;
            if (!string.IsNullOrWhiteSpace(addSheetName))
            {
                sheetName = addSheetName;
            }
            else if (hasExplicitCell)
            {
                // Only the optional `cellAddress` supplies the current sheet.
                sheetName = ctrl.WP.ActiveCell?.TryGetParentSheet()?.Name;
            }
            else
            {
                // With neither sheetName nor cellAddress, a new sheet is made so existing cells
                // are not overwritten.
                Workbook wb = context.RunningApp.Document.AsWorkbook();
                string defaultSheetName = wb.Worksheets.GetNextSheetName("Table", true);
                // The sheet is selected here so that the active cell read below lies on it.
                sheetName = wb.GetOrCreateAndSelectSheet(defaultSheetName, false, false, null).Name;
            }

            // Every branch anchors at the active cell; a given cellAddress is never used as the
            // address.
            string addCell = ctrl.WP.ActiveCell.TryGetAddress();
            // A null from Draw is the only failure signal, and it is reported as a render failure,
            // not as a rejection.
            bool created = ctrl.Draw.Draw(context, widget, sheetName, addCell) != null;

            return new Outcome
            {
                Created = created,
                Sheet = sheetName,
                Address = addCell,
                Error = created ? null : "the table could not be rendered into the workbook",
            };
        }
    }
}
