/*
 * Backs the "pp_sync_now_connect" menu item. A click is ignored while IsRunningOrLoading reports
 * true. Otherwise it builds an analytics event and sends it through Ctrl.API, then ends the UI
 * operation. Any failure is shown to the user as an error alert. The enabled state and the tooltip
 * both depend on whether the current file passes the base class's validity checks.
 */
using AddinAPI;
using AddinInterfaces.Interfaces;
using AddinMenu.Properties;
using DotNetUtils;
using System;
using System.Threading.Tasks;
using Talvezo.DotNet.WinUtils;

namespace AddinMenu.MenuHandlers;

using System.Drawing;

[MenuHandler(Names = new[] { "pp_sync_now_connect" })]
public class PptSyncNow : MenuHandlerBase
{
    public override async Task Do(ICallContext context)
    {
        // This return comes before the try, so the finally block and its EndOperation call are
        // skipped on this path.
        if (IsRunningOrLoading(context))
            return;

        try
        {
            LogHelper.Debug($"Start -> {nameof(PptSyncNow)}");
            var analyticsData = Analytics(context);
            Ctrl.API.SendTrackAnalytics(analyticsData, context.Cts.Token);
            LogHelper.Debug($"End -> {nameof(PptSyncNow)}");
        }
        catch (Exception e)
        {
          // Only the exception message reaches the user here; nothing is logged.
          Ctrl.Alerts.ErrorMessage(e.Message);
        }
        finally
        {
            // Runs after both success and a caught exception.
            Ctrl.UI.EndOperation();
        }
    }

    public override Bitmap GetBitmap(ICallContext context)
    {
        return Resources.SyncNow_ppt_connect_warning_48x48;
    }

    public override string GetLabel(ICallContext context)
    {
        return Ctrl.RM.GetString("SyncButtonPpt");
    }

    public override bool IsEnabled(ICallContext context)
    {
      // Waits synchronously on the async check until it returns.
      return IsValidFileAndNotLoading(context).Result;
    }

    protected override AnalyticsData Analytics(ICallContext context)
    {
        // An analytics object from the base class wins; only if it returns null is one built with
        // the GIFT_OPEN key.
        return base.Analytics(context) ?? new AnalyticsDataExcel(
                    AnalyticsConstants.GIFT_OPEN, context);
    }

    public override string GetToolTip(ICallContext context)
    {
        // An invalid file gets the disabled-connect tooltip in place of the base tooltip.
        if (!IsValidFile(context))

            return Ctrl.RM.GetString("TooltipForDisabledMenuConnect");

        return base.GetToolTip(context);
    }
}
