using AddinAPI;
using AddinInterfaces.AgentChannels;
using AddinInterfaces.Interfaces;
using DotNetUtils;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;

namespace AddinMenu.MenuHandlers.Agent
{
    /// <summary>
    /// Agent command that disconnects the current workbook from its Platform version/filebox, including the
    /// local tracked-data cleanup. Params: none. Saves the workbook first, then re-initializes the connection
    /// state and re-renders so the ribbon returns to its unconnected state. Reports { ok, error }.
    /// Caution: once disconnected the Platform plugin can no longer manage the file.
    /// </summary>
    [MenuHandler(Names = new[] { "agent.disconnect_file" })]
    public class AgentDisconnectFileCommand : MenuHandlerBase
    {
        public override Bitmap GetBitmap(ICallContext context) => null;

        public override string GetLabel(ICallContext context) => "agent.disconnect_file";

        public override async Task Do(ICallContext context)
        {
            if (IsRunningOrLoading(context, false))
            {
                Fail(context, "the add-in is busy (refreshing or loading); retry shortly");
                return;
            }

            // The busy check runs first, so a busy add-in is never reported as not connected.
            if (!IsWorkbookConnectedToFilebox(context, false))
            {
                Fail(context, "the workbook is not connected to a filebox — nothing to disconnect");
                return;
            }

            // A disconnect needs a valid, writable, unprotected local file, because the steps
            // below save it to disk.
            if (!IsValidFile(context) || context.File.IsReadOnly || IsWorkbookProtected(context) || IsCurrentVersionedAndLocationBased(context))
            {
                Fail(context, "this workbook cannot be disconnected — its local file may be missing, read-only, protected, or a location-based (folder-sync) file");
                return;
            }

            try
            {
                // drop the document links, save (so the custom props are not persisted on disk),
                // clear the cached tracked data, then re-initialize the workbook state so it shows
                // up as a plain, unconnected workbook.
                context.RunningApp.RemoveCustomProperties(new List<string> { "dr_document", "dr_document_master" });
                // The password flag is cleared before saving, so the saved file no longer claims a
                // workbook password.
                Ctrl.DataStorage.SetIsWorkbookPasswordSet(context.RunningApp.Document, false);

                // When the save fails the method returns before the tracked data is removed, so
                // the cached data stays in place, although the custom properties were already
                // removed in memory.
                if (!context.RunningApp.Save())
                {
                    Fail(context, "could not save the workbook while disconnecting");
                    return;
                }

                Ctrl.WP.RemoveExcelData(context.RunningApp.File);
                // ReInitFile is given fresh server data for the same path, so the state left is
                // the unconnected one and not the cached tracked data.
                context.ReInitFile(Ctrl.WP.GetOrCreateServerData(context.FilePath));

                // HandleDocumentOpen re-evaluates the connection; a file still versioned after it
                // means the disconnect did not take effect, which is reported as ok = false.
                await Ctrl.WP.HandleDocumentOpen(context, null).ConfigureAwait(true);
                bool connected = IsWorkbookConnectedToFilebox(context, false);
                // The connection-changed event is raised only when the re-open confirms the file
                // is now unconnected.
                if (!connected)
                    Ctrl.GlobalEventsPublisher.RaiseFileConnectionChanged(context, false);

                context.Agent.Result = new
                {
                    ok = !connected,
                    error = connected ? "the workbook is still connected after disconnect" : null,
                    sources = new object[0]
                };
            }
            catch (Exception ex)
            {
                // Only the exception type name is logged; the agent gets a generic error.
                LogHelper.Error($"agent.disconnect_file - {ex.GetType().Name}");
                Fail(context, "disconnect failed");
            }
        }

        private static void Fail(ICallContext context, string error) => context.Agent.Result = new { ok = false, error, sources = new object[0] };
    }
}
