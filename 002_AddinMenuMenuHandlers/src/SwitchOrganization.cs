/*
 * Backs the "switch_organization" menu item. If the UI app is not running in the current session,
 * a click launches it. If the app is running, the click writes a command to the commands file:
 * "weblogout" while IsLoggedAs is set, otherwise "open_switch_organization". The ribbon is
 * invalidated afterwards so the label, which toggles between SwitchOrganization and SwitchToParent
 * on the same flag, can be read again. Visibility and enabled state share one rule: the user must
 * be logged in and either be logged as another account or be a supporting manager.
 */
using AddinInterfaces.Models.Electron;
using DotNetUtils;
using Talvezo.DotNet.WinUtils;
using System.Threading.Tasks;
using System.Drawing;
using AddinAPI;
using AddinInterfaces.Interfaces;
using AddinMenu.Properties;
using ProcessUtils = Talvezo.DotNet.WinUtils.ProcessUtils;


namespace AddinMenu.MenuHandlers
{
    [MenuHandler(Names = new[] { "switch_organization" })]
    public class SwitchOrganization : MenuHandlerBase
    {
        public override async Task Do(ICallContext context)
        {
            LogHelper.Info("OnButtonSwitchOrganization");
            // On this branch no command is written; the app is only started.
            if (!ProcessUtils.IsProcessRunningForCurrentSession(Ctrl.WP.AppContext.UIAppExeName))
            {
                LogHelper.Info("Process " + Ctrl.WP.AppContext.UIAppExeName + " not running.");

                AddinManager.RunUIApp(Ctrl.WP.AppContext.UIAppExeName);

            }
            else if (Ctrl.AppContext.ConfigSettings.IsLoggedAs)
            {
                LogHelper.Info("Process " + Ctrl.WP.AppContext.UIAppExeName + " running, create switch organization command.");

                AddinUtils.WriteCommandToCommandsFile("weblogout", ElectronModel.CreateDefault());
            }
            else
            {
                LogHelper.Info("Process " + Ctrl.WP.AppContext.UIAppExeName + " running, create switch organization command.");

                // The default ElectronModel serves as the payload for both commands.
                AddinUtils.WriteCommandToCommandsFile("open_switch_organization", ElectronModel.CreateDefault());
            }

            // Reached on all three branches, so the ribbon can pick up a changed IsLoggedAs state.
            Ctrl.UI.InvalidateRibbon();
        }

        public override Bitmap GetBitmap(ICallContext context)
        {
            return Resources.Account_connect_48x48;
        }

        public override string GetLabel(ICallContext context)
        {
            if (!Ctrl.AppContext.ConfigSettings.IsLoggedAs)
                return Ctrl.RM.GetString("SwitchOrganization");
            else
            {
                return Ctrl.RM.GetString("SwitchToParent");
            }
        }

        public override bool IsEnabled(ICallContext context)
        {
            // This reduces to logged in and (IsLoggedAs or IsSupportingManager). For example, a
            // logged-in user who is not logged as and not a supporting manager gets false.
            return Ctrl.WP.IsLoggedIn() && (Ctrl.AppContext.ConfigSettings.IsLoggedAs || (!Ctrl.AppContext.ConfigSettings.IsLoggedAs && Ctrl.AppContext.ConfigSettings.IsSupportingManager));
        }

        public override bool IsLoggedOutVisible(ICallContext context)
        {
            // Visibility while logged out follows IsLoggedIn alone.
            return Ctrl.WP.IsLoggedIn();
        }

        public override bool IsVisible(ICallContext context)
        {
            // Uses the same test as IsEnabled, so the item is enabled whenever this returns true.
            return Ctrl.WP.IsLoggedIn() && (Ctrl.AppContext.ConfigSettings.IsLoggedAs || (!Ctrl.AppContext.ConfigSettings.IsLoggedAs && Ctrl.AppContext.ConfigSettings.IsSupportingManager));
        }


        protected override global::AddinInterfaces.Interfaces.AnalyticsData Analytics(ICallContext context)
        {
            // The fallback key depends on IsVisibleByRole; a base-provided analytics object still
            // takes precedence.
            var analyticKey = IsVisibleByRole() ? AnalyticsConstants.ACCOUNT_LOG_OUT_OPEN : AnalyticsConstants.ACCOUNT_LOG_OUT_OPEN_CONNECT;
            return base.Analytics(context) ?? new AnalyticsDataExcel(
                       analyticKey, context);
        }
    }
}
