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
        /// server (the open pipeline's schema steps, without the file load).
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
                await manager.LoadTablesAndFunctions(context, widgetConfigs).ConfigureAwait(false);
                await manager.SynchronizationContext;
            }
        }
    }
}
