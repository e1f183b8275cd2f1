/*
 * Fetches the same dimension info from the external app as SetDimensionTask, but keeps the
 * response in Result for the caller instead of reloading file data. The UI operation is begun
 * first and ended in finally; exceptions raise an error alert and return false.
 */
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Electron;
using Talvezo.DotNet.Utils;
using Talvezo.DotNet.Utils.Json;
using Talvezo.DotNet.Utils.Logging;
using Talvezo.DotNet.WinUtils;
using System;
using System.Threading.Tasks;

namespace AddinAPI.CommonTasks
{
    public class SetTagsTask : ICommonTask
    {
        private readonly IExternalAppAPI _api;
        private readonly IWidgetDataProvider _wp;
        private readonly IAlertsManager _alerts;

        /// <summary>
        /// Holds the response after a true Run and is set to null when the response is not a valid
        /// context; read it only after Run returns true.
        /// </summary>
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

                await context.UI.SynchronizationContext;


                LogHelper.Info("SetTagsTask");
                Result = await _api.GetDimensionsExternalInfo(new FileInfoModel(Guid.NewGuid().ToString(), context.File), context.Cts.Token);
                // The null-conditional comparison treats a null response as invalid instead of
                // throwing.
                if (Result?.IsValidContext() == true)
                {
                    // Tags are serialized only for this log line.
                    LogHelper.Info($"Result set ok, need to refresh filebox {Result.ContextId}, tags {Result.Tags.Serialize()}");
                    return true;
                }

                Result = null;
                return false;

            }
            catch (Exception ex)
            {
                _alerts.ErrorMessage("SetTagsTask->set_dimension_menu - " + ex.Message);
            }
            finally
            {
                _wp.UiContext.EndOperation();
            }
            return false;
        }
    }
}
