using System.Linq;
using System.Threading.Tasks;
using AddinInterfaces.Interfaces;
using AddinManagers;
using ExcelExtensions;
using Talvezo.DotNet.WinUtils;

namespace TelteBex
{
    public partial class ExcelAddinManager
    {
        /// <summary>
        /// The schemas-only refresh: the templates' schemas are fetched again and the workbook's
        /// tables and functions are loaded from them; the file's data is not loaded from the
        /// server (the open pipeline's schema and filter steps, without the file load).
        /// </summary>
        private static class SchemaRefreshHelper
        {
            public static async Task RunAsync(ICallContext context, ExcelAddinManager manager)
            {
                await manager.TemplatesAPI.GetSchemas(context).ConfigureAwait(false);
                await manager.SynchronizationContext;
                if (manager.ShouldEnd(context))
                {
                    return;
                }

                var workbook = context.RunningApp.Document.AsWorkbook();
                var widgetConfigs = manager.DataStorage.LoadWidgetConfigs(workbook);
                // Loading tables and functions clears the functions' fetched values, and nothing here
                // fetches them again: the reloaded functions get them back and are recalculated (below).
                var values = manager.Widgets.For(context).GetFunctionWidgetsByFileName(context.FilePath, true).Values
                    .ToDictionary(w => w.Key, w => w.FlatDataNew.ToList());
                await manager.LoadTablesAndFunctions(context, widgetConfigs).ConfigureAwait(false);
                await manager.SynchronizationContext;
                // Loading also dropped the functions registered in memory only at open; they are
                // registered again as the open pipeline does.
                await (manager.ControlObjects.FunctionsData?.AutoAddAllFunctions(context) ?? Task.CompletedTask).ConfigureAwait(false);
                await manager.SynchronizationContext;

                // Loading tables and functions cleared the filter storages; the workbook's table
                // and global filters are loaded again as the open pipeline does.
                await manager.TableFilterStorage.LoadFilters(context, manager.TemplatesAPI.GetSchemasFromCache()).ConfigureAwait(false);
                await manager.SynchronizationContext;
                await manager.GlobalFilterStorage.LoadFilters(context, manager.TemplatesAPI.GetSchemasFromCache()).ConfigureAwait(false);
                await manager.SynchronizationContext;

                var functions = manager.Widgets.For(context).GetFunctionWidgetsByFileName(context.FilePath, true);
                foreach (var widget in functions.Values.Where(w => values.ContainsKey(w.Key)))
                    values[widget.Key].ForEach(row => widget.FlatDataNew[row.Key] = row.Value);
                functions.ForceRecalc(context, true);
            }
        }
    }
}
