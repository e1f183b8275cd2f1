/*
 * Reuses Live's connect action and enabled rule under its own ribbon name, with a separate
 * analytics constant and icon. When the file is not valid it shows a disabled-connect tooltip.
 */
using System.Drawing;
using AddinAPI;
using AddinInterfaces.Interfaces;
using AddinPowerPointMenu.MenuHandlers;
using AddinPowerPointMenu.Properties;

namespace AddinPowerPointMenu.MenuHandlers
{
    [MenuHandler(Names = new[] {"pp_live_connect"})]
    public class LiveConnect : Live
    {
        protected override AnalyticsData Analytics(ICallContext context)
        {
            return new AnalyticsDataExcel(AnalyticsConstants.PP_LIVE_CONNECT, context);
        }

        public override Bitmap GetBitmap(ICallContext context)
        {
            return Resources.WidgetLiveView_ppt_connect_48x48;
        }

        public override string GetToolTip(ICallContext context)
        {
            // For a valid file this falls back to Live's tooltip, which then depends on whether
            // the file is loading.
            return !IsValidFile(context) ? Ctrl.RM.GetString("TooltipForDisabledMenuConnect") : base.GetToolTip(context);
        }
    }
}
