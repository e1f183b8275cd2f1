/*
 * Handles the agent command that takes a numeric table id, runs AddOrUpdate on the table data
 * controller, places the resulting widget on an Excel sheet, and writes the outcome to the call
 * context's agent result. Do reads the required tableId and hands off to DoAsync, and both success
 * and failure results carry tableId, ok, error and sources.
 */
namespace AddinMenu.MenuHandlers.Agent
{
    using System;
    using System.Drawing;
    using System.Threading.Tasks;
    using AddinAPI;
    using AddinInterfaces;
    using AddinInterfaces.AgentChannels;
    using AddinInterfaces.AgentChannels.Models;
    using AddinInterfaces.Interfaces;

    [MenuHandler(Names = new[] { "agent.create_excel_table" })]
    public class CreateExcelTableCommand : MenuHandlerBase
    {
        public override Bitmap GetBitmap(ICallContext context)
        {
            return null;
        }

        public override string GetLabel(ICallContext context)
        {
            return "agent.create_excel_table";
        }

        public override Task Do(ICallContext context)
        {
            // Read before any awaiting, so whatever RequiredInt does with a bad or missing
            // parameter happens in Do itself rather than inside the returned task.
            int tableId = AgentParams.RequiredInt(context, "tableId");
            return this.DoAsync(context, tableId);
        }

        private async Task DoAsync(ICallContext context, int tableId)
        {
            // ConfigureAwait(true) resumes on the captured context, so placement and the result
            // writes below run back on the caller's context.
            var widget = await Ctrl.TablesData.AddOrUpdate(context, tableId, true, false).ConfigureAwait(true);
            // Checks run in order (missing widget, error flag, empty data), and only the first
            // match is reported.
            if (widget == null) { Fail(context, tableId, $"Table not found or could not be added: {tableId}"); return; }
            if (widget.HasLastError) { Fail(context, tableId, "the table could not be added"); return; }
            if (widget.WidgetDataForTable == null || widget.WidgetDataForTable.IsEmpty) { Fail(context, tableId, "the table returned no data"); return; }

            var outcome = AgentExcelTablePlacement.Place(Ctrl, context, widget);
            // An outcome that is not rejected can still have Created false; that case falls
            // through and reports ok as false with outcome.Error, not through Fail.
            if (outcome.Rejected) { Fail(context, tableId, outcome.Error); return; }

            // Stays null when the widget has no Config.
            var label = widget.Config?.WidgetName;
            // sources holds one excel_table entry only when the table was created, and is
            // otherwise an empty array.
            context.Agent.Result = new
            {
                tableId,
                label,
                ok = outcome.Created,
                error = outcome.Error,
                sheet = outcome.Sheet,
                address = outcome.Address,
                sources = outcome.Created
                    ? (object[])new[] { new AgentCommandSource { Type = "excel_table", ExcelTableId = tableId, Sheet = outcome.Sheet, Address = outcome.Address, Label = label } }
                    : Array.Empty<object>()
            };
        }

        private static void Fail(ICallContext context, int tableId, string error)
        {
            // Unlike the success result, this omits label, sheet and address.
            context.Agent.Result = new { tableId, ok = false, error, sources = Array.Empty<object>() };
        }
    }
}
