/*
 * Handles the live-view ribbon command by asking the server connection logic to connect for the
 * current file. The button is enabled only for a valid file that is not loading. While the file
 * loads it shows the base tooltip, and otherwise the idle live tooltip.
 */
using AddinAPI;
using AddinInterfaces.Interfaces;
using AddinMenu.MenuHandlers;
using AddinPowerPointMenu.MenuHandlers;
using AddinPowerPointMenu.Properties;
using DotNetUtils;
using System;
using System.Drawing;
using System.Threading.Tasks;

namespace AddinPowerPointMenu.MenuHandlers
{
    [MenuHandler(Names = new[] { "live_pp_ribbon" })]
    public class Live : MenuHandlerBase
    {
        protected override AnalyticsData Analytics(ICallContext context)
        {
            return new AnalyticsDataExcel(AnalyticsConstants.PP_LIVE, context);
        }

        public override async Task Do(ICallContext context)
        {
            await Ctrl.WP.ConnectToServerFromUI(context);
        }

        public override Bitmap GetBitmap(ICallContext context)
        {
            return Resources.WidgetLiveView_ppt_48x48;
        }

        public override string GetLabel(ICallContext context)
        {
            return Ctrl.RM.GetString("WidgetLiveViewButton");
        }

        public override bool IsEnabled(ICallContext context)
        {
            return IsValidFileAndNotLoading(context).Result;
        }

        public override string GetToolTip(ICallContext context)
        {
            // The loading check decides which text appears, so the tooltip changes with the file's
            // load state.
            return Ctrl.WP.IsFileLoading(context) ? base.GetToolTip(context) : Ctrl.RM.GetString("LiveTooltipIdle");
        }
    }
}
