/*
 * Opens a help page in the system shell when one of two ribbon entries is used, after sending an
 * analytics event. IsVisibleByRole picks both the page and the analytics key, and it also picks
 * the icon when the user is logged in. The entry stays enabled and visible even when logged out.
 */
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using DotNetUtils;
using System.Drawing;
using System.Threading.Tasks;
using AddinMenu.Properties;

namespace AddinMenu.MenuHandlers.Options
{
    [AddinAPI.MenuHandler(Names = new[] { "options_ribbon", "options_split_button" })]
    public class OptionsRoot : MenuHandlerBase
    {
        private const string HelpLink = "https://help.example/hc/en-us";
        private const string HelpLinkConnectUser = "https://help.example/hc/en-us/categories/connect";

        public override async Task Do(ICallContext context)
        {
            LogHelper.Debug("Start -> OptionsRoot");
            AnalyticsData analyticsData = Analytics(context);
            // This call is outside the try, so anything it throws is not logged by the catch
            // below.
            Ctrl.API.SendTrackAnalytics(analyticsData, context.Cts.Token);
            try
            {
                // When the role check is false, the connect help page opens, whether or not the
                // user is logged in.
                string link = IsVisibleByRole() ? HelpLink : HelpLinkConnectUser;
                bool linkOpened = Ctrl.ProcessManager.ShellRun(link);

                if (!linkOpened)
                {
                    LogHelper.Error($"RunProcess failed - {link} cannot be open");
                    return;
                }
                LogHelper.Debug("End -> OptionsRoot");
            }
            catch (System.Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, "OptionsRoot -> Do");
            }
        }

        public override Bitmap GetBitmap(ICallContext context)
        {
            // Logged-out users always get the default icon, even though Do may open the connect
            // page for them.
            if (Ctrl.WP.IsLoggedIn() && !IsVisibleByRole())
            {
                return Resources.Help_connect_48x48;
            }
            return Resources.Help_48x48;
        }

        public override string GetLabel(ICallContext context)
        {
            return Ctrl.RM.GetString("HelpButton");
        }

        public override bool IsEnabled(ICallContext context)
        {
            return true;
        }

        public override string GetToolTip(ICallContext context)
        {
            return Ctrl.RM.GetString("HelpTooltip");
        }

        public override bool IsLoggedOutVisible(ICallContext context)
        {
            return true;
        }

        protected override AnalyticsData Analytics(ICallContext context)
        {
            string abTestKey = IsVisibleByRole() ? AnalyticsConstants.HELP_OPEN : AnalyticsConstants.HELP_OPEN_CONNECT;
            // The base class's data wins, and the role-based key is used only when the base
            // returns null.
            return base.Analytics(context) ?? new AnalyticsDataExcel(abTestKey, context);
        }
    }
}
