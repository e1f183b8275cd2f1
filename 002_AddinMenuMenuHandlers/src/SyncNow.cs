/*
 * Backs the "sync_now_connect" menu item. A click sends analytics, begins a UI operation, then
 * asks the external app API to open the sync connection. The request carries a model with a fresh
 * GUID. Failures are logged rather than shown, and the operation is always ended in finally. The
 * item is visible only when IsEnabledCash returns false, and it is always enabled.
 */
using AddinAPI;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models.Electron;
using AddinMenu.Properties;
using DotNetUtils;
using Talvezo.DotNet.WinUtils;
using System;
using System.Threading.Tasks;
using System.Drawing;

namespace AddinMenu.MenuHandlers;

[MenuHandler(Names = new[] { "sync_now_connect" })]
public class SyncNow : MenuHandlerBase
{
    public override async Task Do(ICallContext context)
    {
        if (IsRunningOrLoading(context))
            return;

        try
        {
            LogHelper.Debug($"Start -> {nameof(SyncNow)}");
            var analyticsData = Analytics(context);
            Ctrl.API.SendTrackAnalytics(analyticsData, context.Cts.Token);

            // ConfigureAwait(false) may resume off the UI thread, which is why the next line
            // awaits the UI synchronization context.
            await Ctrl.UI.BeginOperation(true, true, context.Cts, null, false, context).ConfigureAwait(false);

            await Ctrl.UI.SynchronizationContext; 
            // A new GUID on every click gives each request its own identifier.
            await Ctrl.ExternalAppAPI.OpenSyncConnect(new ElectronModel(Guid.NewGuid().ToString(), null), context.Cts.Token);
            // Returns to the UI context before the rest of the method runs.
            await Ctrl.UI.SynchronizationContext;

            LogHelper.Debug($"End -> {nameof(SyncNow)}");
        }
        catch (Exception e)
        {

          // Errors are only logged here, with no user alert.
          ExceptionUtils.LogExceptionError(e, $"{nameof(SyncNow)} -> Do");
        }
        finally
        {
            // Also runs if BeginOperation itself threw.
            Ctrl.UI.EndOperation();
        }
    }

    public override Bitmap GetBitmap(ICallContext context)
    {
        return Resources.SyncNow_connect_48x48;
    }

    public override string GetLabel(ICallContext context)
    {
        return Ctrl.RM.GetString("SyncNowButton");
    }

    public override bool IsVisible(ICallContext context)
    {
        // Visibility is the inverse of IsEnabledCash.
        return !IsEnabledCash();
    }

    public override bool IsEnabled(ICallContext context)
    {
      return true;
    }

    protected override AnalyticsData Analytics(ICallContext context)
    {
        return base.Analytics(context) ?? new AnalyticsDataExcel(
                    AnalyticsConstants.SYNC_OPEN, context);
    }
}
