using AddinAPI;
using AddinInterfaces.Interfaces;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using AddinMenu;
using Excel = Microsoft.Office.Interop.Excel;

namespace AddinMenu.MenuHandlers.Agent
{
    /// <summary>
    /// Workbook map as raw Excel truth: every tab with its visibility and
    /// whether it is the active one.
    /// </summary>
    [MenuHandler(Names = new string[] { "agent.list_sheets" })]
    public class ListSheetsCommand : MenuHandlerBase
    {
        public override Bitmap GetBitmap(ICallContext context) => null;

        public override string GetLabel(ICallContext context)
            => "agent.list_sheets";

        public override Task Do(ICallContext context)
        {
            // Assumes the running document is a workbook; the cast throws if it is not.
            var workbook = (Excel.Workbook)context.RunningApp.Document;
            var sheets = new List<object>();
            // Only worksheets are listed, so chart sheets never appear in the map.
            foreach (Excel.Worksheet ws in workbook.Worksheets)
            {
                // __dr_agent is a reserved agent tab. Hidden from the map
                // so an agent cannot mistake housekeeping for model
                // structure.
                if (string.Equals(ws.Name, "__dr_agent",
                    System.StringComparison.OrdinalIgnoreCase))
                    continue;
                // The three visibility flags are exclusive; exactly one is true for any tab.
                sheets.Add(new
                {
                    name = ws.Name,
                    visible = ws.Visible
                        == Excel.XlSheetVisibility.xlSheetVisible,
                    hidden = ws.Visible
                        == Excel.XlSheetVisibility.xlSheetHidden,
                    very_hidden = ws.Visible
                        == Excel.XlSheetVisibility.xlSheetVeryHidden,
                    active = ReferenceEquals(ws, workbook.ActiveSheet)
                });
            }
            context.Agent.Result = new { sheets };
            return Task.CompletedTask;
        }
    }
}
