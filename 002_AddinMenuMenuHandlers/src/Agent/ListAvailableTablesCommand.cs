/*
 * Fetches the catalog of tables the caller can reach and returns a flat list of id, name, template
 * and dimension name. A hint is added when the list comes back empty.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using AddinAPI;
using AddinInterfaces.Interfaces;

namespace AddinMenu.MenuHandlers.Agent
{
    [MenuHandler(Names = new string[] { "agent.list_available_tables" })]
    public class ListAvailableTablesCommand : MenuHandlerBase
    {
        public override Bitmap? GetBitmap(ICallContext context)
        {
            return null;
        }

        public override string GetLabel(ICallContext context)
        {
            return null;
        }

        public override async Task Do(ICallContext context)
        {
            var catalog = await Ctrl.API.GetAvailableTables(context);
            if (catalog == null)
            {
                // A null catalog means the fetch failed, which is reported differently from an
                // empty catalog. The empty tables array keeps the result's shape stable.
                context.Agent.Result = new { data = (object)null, error = "could not fetch the available-tables catalog", tables = new object[] { } };
                return;
            }

            // dimension is null for tables with no DimensionField.
            var tables = catalog
                .Select(t => new
                {
                    id = t.Id,
                    name = t.Name,
                    templateId = t.TemplateId,
                    dimension = t.DimensionField?.Name,
                })
                .ToList();

            // The hint is set only when zero tables came back, and is null otherwise.
            context.Agent.Result = new
            {
                tables = tables,
                hint = tables.Count == 0 ? "no DR Excel Tables came back for the templates you can access. This is NOT about the workbook being connected — this catalog is scoped by template access only. To define a new table, call agent.list_templates then agent.create_table_definition." : null,
                warnings = new object[] { }
            };
        }
    }
}
