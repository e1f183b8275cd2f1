/*
 * Asks the external app to set dimensions for the current file and, when it returns a valid
 * context, reloads the file's data from the server. Run begins a UI operation first and ends it in
 * finally, so the operation is closed on every path; exceptions are shown as an error alert and
 * turn into a false result.
 */
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Electron;
using Talvezo.DotNet.Utils.Logging;
using System;
using System.Threading.Tasks;
using Talvezo.DotNet.WinUtils;

namespace AddinAPI.CommonTasks
{
    public class SetDimensionTask : ICommonTask
    {
        private readonly IExternalAppAPI _api;
        private readonly IWidgetDataProvider _wp;
        private readonly IAlertsManager _alerts;

        public SetDimensionTask(IExternalAppAPI api, IWidgetDataProvider wp, IAlertsManager alerts)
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

                // Switches to the UI synchronization context before calling the API.
                await context.UI.SynchronizationContext;

                LogHelper.Info("SetDimension->set_dimension_menu");
                // Each request carries a new GUID together with the current file.
                var result = await _api.GetDimensionsExternalInfo(
                    new FileInfoModel(Guid.NewGuid().ToString(),context.File),
                    context.Cts.Token);
                if (result.IsValidContext())
                {
                    LogHelper.Info($"Dimension set ok, need to refresh filebox {result.ContextId}");
                    // The task's result is the reload's Success flag, so a valid dimension
                    // response can still end in false.
                    var res = await _wp.LoadFileDataFromServer(context);
                    return res.Success;
                }
                return false;

            }
            catch (Exception ex)
            {
                _alerts.ErrorMessage("SetDimension->set_dimension_menu - " + ex.Message);
            }
            finally
            {
                _wp.UiContext.EndOperation();
            }
            return false;
        }
    }
}
