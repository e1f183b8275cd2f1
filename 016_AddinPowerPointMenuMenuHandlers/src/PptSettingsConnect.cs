/*
 * Registers the "pp_settings_connect" menu handler, which reuses the whole settings dialog flow
 * inherited from SettingsPP and replaces only the analytics constant, the 48x48 button bitmap and
 * the resource-based label.
 */
using AddinAPI;
using AddinInterfaces.Interfaces;
using System.Drawing;

namespace AddinPowerPointMenu.MenuHandlers
{
    [MenuHandler(Names = new string[1] { "pp_settings_connect" })]
    public class PptSettingsConnect : SettingsPP
    {
        protected override AnalyticsData Analytics(ICallContext context)
        {
            return new AnalyticsDataExcel(AnalyticsConstants.PP_HELP_CONNECT, context);
        }

        public override Bitmap GetBitmap(ICallContext context)
        {
            return Properties.Resources.Help_ppt_connect_48x48;
        }

        public override string GetLabel(ICallContext context)
        {
            return Ctrl.RM.GetString("HelpPptConnectButton");
        }
    }
}
