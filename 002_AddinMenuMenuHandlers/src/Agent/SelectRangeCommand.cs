/*
 * Answers the agent's select_range call by reading the requested address and optional sheet name
 * and returning them with the workbook's name and active sheet. It finishes synchronously and
 * returns a completed task.
 */
using System.Drawing;
using System.Threading.Tasks;
using AddinInterfaces.AgentChannels;
using AddinInterfaces.Interfaces;
using Microsoft.Office.Interop.Excel;

namespace AddinMenu.MenuHandlers.Agent
{
    /// <summary>
    /// Answers the bridge's <c>select_range</c> call with the workbook, the requested sheet and address,
    /// and the currently active sheet.
    /// </summary>
    [AddinAPI.MenuHandler(Names = new[] { "agent.select_range" })]
    public class SelectRangeCommand : MenuHandlerBase
    {
        public override Bitmap GetBitmap(ICallContext context) => null;
        public override string GetLabel(ICallContext context) => "agent.select_range";

        public override Task Do(ICallContext context)
        {
            // cellAddress is required; sheetName defaults to null and, like the address, is echoed
            // back unchanged.
            var address = AgentParams.Required(context, "cellAddress");
            var sheetName = AgentParams.Optional(context, "sheetName", (string)null);

            var workbook = (Workbook)context.RunningApp.Document;
            // The as cast yields null when the active sheet is not a Worksheet, such as a chart
            // sheet, so activeSheet is then null.
            var worksheet = workbook.ActiveSheet as Worksheet;

            context.Agent.Result = new
            {
                workbook = workbook.Name,
                sheet = sheetName,
                address,
                activeSheet = worksheet?.Name,
            };
            return Task.CompletedTask;
        }
    }
}
