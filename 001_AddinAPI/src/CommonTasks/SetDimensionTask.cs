/*
 * Asks the external application to set dimensions for the context's file, then reloads that file's
 * data from the server if the returned context is valid. The UI operation opened first is always
 * closed in finally; exceptions become an error alert and a false result.
 */
using System;
using System.Threading.Tasks;

using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Electron;

using DotNetUtils;

using Talvezo.DotNet.WinUtils;

namespace AddinAPI.CommonTasks;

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
                // The finally block closes this operation even if this call throws.
                await _wp.UiContext.BeginOperation(true, true, context.Cts).ConfigureAwait(false);
                await context.UI.SynchronizationContext;

                LogHelper.Info("SetDimension->set_dimension_menu");
                // Each call sends a fresh Guid string as the request identifier.
                var result = await _api.GetDimensionsExternalInfo(new FileInfoModel(Guid.NewGuid().ToString(), context.File), context.Cts.Token);

                if (result.IsValidContext())
                {
                    LogHelper.Info($"Dimension set ok, need to refresh filebox {result.ContextId}");
                    // The result then depends only on whether the reload succeeded.
                    return (await _wp.LoadFileDataFromServer(context)).Success;
                }
                return false;
            }
            catch (Exception exp)
            {
                // Exceptions, including cancellation, are not rethrown, so callers only see false.
                _alerts.ErrorMessage($"SetDimension->set_dimension_menu - {exp.Message}", false);
            }
            finally
            {
                _wp.UiContext.EndOperation();
            }
            return false;
    }
}
