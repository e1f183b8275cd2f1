/*
 * Handles the agent call that refreshes one Excel table by id and reports it as the answer's only
 * source. Do reads the required tableId and hands off to DoAsync, which refuses while the add-in
 * is busy, updates the table from the server, finds it in the current file and refreshes only that
 * table's data. Every early exit and caught exception goes through Fail, so callers always get
 * tableId, ok = false, an error and an empty sources array.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using AddinInterfaces.AgentChannels;
using AddinInterfaces.AgentChannels.Models;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models.Widgets;
using AddinAPI;
using DotNetUtils;

namespace AddinMenu.MenuHandlers.Agent
{
    /// <summary>
    /// Refreshes a single Excel table, then attaches <c>agentResult.sources[]</c> naming the table.
    ///
    /// <para>
    /// The refresh is rejected while the add-in is busy refreshing or loading.
    /// </para>
    /// </summary>
    [MenuHandler(Names = new[] { "agent.refresh_excel_table" })]
    public class RefreshExcelTableCommand : MenuHandlerBase
    {
        public override Bitmap GetBitmap(ICallContext context) => null;
        public override string GetLabel(ICallContext context) => "agent.refresh_excel_table";

        public override Task Do(ICallContext context)
        {
            var tableId = AgentParams.RequiredInt(context, "tableId");
            // Parsing runs outside DoAsync's try block, so anything it throws is not turned into a
            // Fail answer.
            return DoAsync(context, tableId);
        }

        private async Task DoAsync(ICallContext context, int tableId)
        {
            if (IsRunningOrLoading(context, false))
            {
                Fail(context, tableId, "the add-in is busy (refreshing or loading); retry shortly");
                return;
            }

            try
            {
                var widgets = Ctrl.WP.Widgets.For(context);
                // Re-read the table's metadata from the server first.
                await widgets.UpdateTableFromServer(context, tableId).ConfigureAwait(true);
                // The lookup comes after the server update, so it sees the latest metadata; null
                // means context.FilePath holds no table with this id.
                var table = widgets.GetTableForSchemaId(context.FilePath, tableId);
                if (table == null)
                {
                    Fail(context, tableId, $"table is not in this workbook: {tableId}");
                    return;
                }
                // Wrapping the single table in its own Widgets collection limits the data refresh
                // to that table; its boolean result is reported unchanged as refreshed.
                var refreshed = await Ctrl.TablesData.RefreshData(
                    context, true, new Widgets(new[] { table }, Ctrl), true, null).ConfigureAwait(true);

                // name and Label are null when the table has no Config, and the single excel_table
                // source repeats tableId.
                context.Agent.Result = new
                {
                    tableId,
                    name = table.Config?.WidgetName,
                    refreshed,
                    sources = new[]
                    {
                        new AgentCommandSource
                        {
                            Type = "excel_table",
                            ExcelTableId = tableId,
                            Label = table.Config?.WidgetName,
                        },
                    },
                };
            }
            catch (Exception ex)
            {
                // Log the exception type only, never the message.
                LogHelper.Error($"agent.refresh_excel_table - {ex.GetType().Name}");
                Fail(context, tableId, "refresh failed");
            }
        }

        // Shared error shape, with an empty sources array so readers can handle sources the same
        // way on success and failure.
        private static void Fail(ICallContext context, int tableId, string error)
        {
            context.Agent.Result = new { tableId, ok = false, error, sources = new object[0] };
        }
    }
}
