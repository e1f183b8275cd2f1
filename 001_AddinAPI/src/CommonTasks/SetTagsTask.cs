/*
 * Asks the external app for dimension tag info about the current file while a UI busy operation is
 * open, and keeps the answer in Result. Result keeps a reply only when it passes the context
 * check; otherwise Run returns false. Errors are shown as an alert.
 */
using System;
using System.Threading.Tasks;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Electron;
using Talvezo.DotNet.WinUtils;
using Talvezo.DotNet.Utils.Json;
using DotNetUtils;

namespace AddinAPI.CommonTasks
{
    /// <summary>
    /// Get the current filter and open Tag dimensions menu
    /// </summary>
    public class SetTagsTask: ICommonTask
    {
        private readonly IExternalAppAPI _api;
        private readonly IWidgetDataProvider _wp;
        private readonly IAlertsManager _alerts;

        public WidgetExternalInfo Result;

        public SetTagsTask(IExternalAppAPI api, IWidgetDataProvider wp, IAlertsManager alerts)
        {
            _api = api;
            _wp = wp;
            _alerts = alerts;
        }

        public async Task<bool> Run(ICallContext context)
        {
            try
            {
                await _wp.UiContext.BeginOperation(true, true, context.Cts).ConfigureAwait(false);
                // The rest of the call continues on the UI thread's synchronization context.
                await context.UI.SynchronizationContext;
                LogHelper.Info("SetTagsTask");

                this.Result =
                    await _api.GetDimensionsExternalInfo(new FileInfoModel(Guid.NewGuid().ToString(), context.File), context.Cts.Token);

                // A reply that fails the context check is discarded, so Result is null on that
                // path.
                if (this.Result != null && ExternalAppUserActionExtension.IsValidContext(this.Result))
                {
                    LogHelper.Info($"Result set ok, need to refresh filebox {this.Result.ContextId}, tags {this.Result.Tags.Serialize()}");
                    return true;
                }

                this.Result = null;
                return false;
            }
            catch (Exception ex)
            {
                _alerts.ErrorMessage($"SetTagsTask->set_dimension_menu - {ex.Message}");
            }
            finally
            {
                // Runs on every path, including exceptions, to close the operation begun above.
                _wp.UiContext.EndOperation();
            }
            return false;
        }
    }
}
