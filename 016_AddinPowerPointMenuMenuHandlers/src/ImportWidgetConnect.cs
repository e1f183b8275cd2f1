/*
 * Runs the whole ImportWidget flow under a second menu name, changing only the analytics event,
 * the icon and the tooltip. When IsValidFile fails, the tooltip explains the disabled state;
 * otherwise it falls back to ImportWidget's loading-or-idle text.
 */
using AddinAPI;
using AddinInterfaces.Interfaces;
using System.Drawing;

namespace AddinPowerPointMenu.MenuHandlers
{
    [MenuHandlerAttribute(Names = ["pp_import_widget_connect"])]
    public class ImportWidgetConnect : ImportWidget
    {
        protected override AnalyticsData Analytics(ICallContext context)
        {
            return new AnalyticsDataExcel(AnalyticsConstants.PP_IMPORT_WIDGET_CONNECT, context);
        }

        public override Bitmap GetBitmap(ICallContext context)
        {
            return Properties.Resources.ImportWidget_connect_48x48;
        }

        public override string GetToolTip(ICallContext context)
        {
            if (!IsValidFile(context))
            {
                return Ctrl.RM.GetString("TooltipForDisabledMenuConnect");
            }

            return base.GetToolTip(context);
        }
    }
}
