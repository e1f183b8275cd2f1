/*
 * Gathers a snapshot of the active workbook, the signed-in user's settings and the connection
 * state, and stores it as the agent call's result. Do reads the workbook from the running app and
 * the settings from the controller, then builds one anonymous object. Each optional figure comes
 * from a Safe helper that catches any exception and returns null, so one failing source does not
 * fail the whole response.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using AddinAPI;
using AddinInterfaces.Interfaces;
using Microsoft.Office.Interop.Excel;
using SyncInterfaces.Models;

namespace AddinMenu.MenuHandlers.Agent
{
    [MenuHandler(Names = new string[] { "agent.get_session" })]
    public class GetSessionCommand : MenuHandlerBase
    {
        public override Bitmap? GetBitmap(ICallContext context)
        {
            return null;
        }

        public override string GetLabel(ICallContext context)
        {
            return null;
        }

        public override Task Do(ICallContext context)
        {
            var wb = context.RunningApp?.Document as Workbook;
            var settings = Ctrl?.AppContext?.ConfigSettings;

            // Computed once and written both at the top level and under connection, so the two
            // values always agree.
            var isConnected = IsWorkbookConnectedToFilebox(context, false);

            context.Agent.Result = new
            {
                workbook = wb?.Name,
                path = wb?.FullName,

                isConnected = isConnected,
                workbookId = context.File?.Document?.id,
                user = settings?.UserName,
                userFirstName = settings?.UserFirstName,
                userLastName = settings?.UserLastName,
                host = settings?.Host,
                environment = SafeEnvironment(settings),
                connection = new
                {
                    isConnected = isConnected,
                    documentId = context.File?.DocumentId ?? 0,
                    documentVersionId = context.File?.DocumentVersionId ?? 0,
                    lastRefreshed = SafeLastRefreshed(wb),
                    functionCount = SafeFunctionCount(context),
                    globalFilterCount = SafeGlobalFilterCount(context),
                },
            };

            return Task.CompletedTask;
        }

        private static string? SafeEnvironment(ConfigSettings? settings)
        {
            try { return settings?.GetEnvironment(); }
            catch { return null; }
        }

        private long? SafeLastRefreshed(Workbook? wb)
        {
            try
            {
                if (wb == null) return null;
                var lastRefresh = Ctrl.DataStorage.GetLastRefresh(wb);
                // A stored value of 0 is returned as null rather than as a timestamp.
                return lastRefresh == 0L ? (long?)null : lastRefresh;
            }
            catch { return null; }
        }

        private int? SafeFunctionCount(ICallContext context)
        {
            try
            {
                // When context.File is null, a null path is passed; if that throws, the count
                // becomes null.
                var widgets = Ctrl.WP.Widgets.For(context).GetFunctionWidgetsByFileName(context.File?.FilePath, false);
                return widgets?.Count;
            }
            catch { return null; }
        }

        private int? SafeGlobalFilterCount(ICallContext context)
        {
            try
            {
                var filters = Ctrl.WP.GlobalFilterStorage.For(context.File?.FilePath);
                return filters?.Count;
            }
            catch { return null; }
        }
    }
}
