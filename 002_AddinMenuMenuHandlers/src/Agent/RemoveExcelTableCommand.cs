/*
 * Handles the agent call that deletes one Excel table from the workbook by id. DoAsync refuses
 * while busy, checks that the file holds the table, removes it and then refreshes schemas and data
 * for the workbook. The answer carries removed and refreshed flags with an empty sources array;
 * busy, missing-table and exception paths all report removed = false through Fail.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using AddinInterfaces.AgentChannels;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models.Widgets;
using AddinAPI;
using DotNetUtils;

namespace AddinMenu.MenuHandlers.Agent
{
    /// <summary>
    /// Removes an Excel table from the workbook, then refreshes schemas and data.
    /// </summary>
    [MenuHandler(Names = new[] { "agent.remove_excel_table" })]
    public class RemoveExcelTableCommand : MenuHandlerBase
    {
        public override Bitmap GetBitmap(ICallContext context) => null;
        public override string GetLabel(ICallContext context) => "agent.remove_excel_table";

        public override Task Do(ICallContext context)
        {
            var tableId = AgentParams.RequiredInt(context, "tableId");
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
                // The table count for this file path decides existence, so an id with no tables
                // here never reaches RemoveTableById.
                var widgets = Ctrl.WP.Widgets.For(context);
                // Refuse a table this workbook does not hold.
                if (widgets.GetTablesForSchemaId(context.FilePath, tableId).Count == 0)
                {
                    Fail(context, tableId, $"table is not in this workbook: {tableId}");
                    return;
                }

                widgets.RemoveTableById(context, tableId);

                // Refresh starts only after the removal, so the new schemas no longer include the
                // table; refreshed is passed through unchanged.
                var refreshed = await Ctrl.WP.RefreshSchemasAndData(context, null).ConfigureAwait(true);

                context.Agent.Result = new { tableId, removed = true, refreshed, sources = new object[0] };
            }
            catch (Exception ex)
            {
                // Log the exception type only, never the message.
                LogHelper.Error($"agent.remove_excel_table - {ex.GetType().Name}");
                Fail(context, tableId, "remove failed");
            }
        }

        // Failures report removed = false rather than ok = false, matching the success answer's
        // removed flag.
        private static void Fail(ICallContext context, int tableId, string error)
        {
            context.Agent.Result = new { tableId, removed = false, error, sources = new object[0] };
        }
    }
}
