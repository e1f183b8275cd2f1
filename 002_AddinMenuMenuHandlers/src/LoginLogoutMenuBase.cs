/*
 * Toggles the session on click: logging out when logged in, otherwise starting the UI app or
 * asking a running one to show its login screen. The icon and label reflect the current login
 * state and expired-session flag, and the button stays enabled and visible when logged out.
 */
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models.Electron;
using AddinInterfaces.Models;
using AddinMenu.Properties;
using DotNetUtils;
using ExcelExtensions;
using System.Drawing;
using System.Threading.Tasks;
using System;
using AddinAPI;
using Talvezo.DotNet.WinUtils;
using ProcessUtils = Talvezo.DotNet.WinUtils.ProcessUtils;

namespace AddinMenu.MenuHandlers
{
    public class LoginLogoutMenuBase : LoginLogoutBase
    {
        public override async Task Do(ICallContext context)
        {
            LogHelper.Info("OnButtonLoginLogout");

            if (Ctrl.WP.IsLoggedIn())
            {
                // Analytics are built and sent only after the logout call.
                Ctrl.WP.DoLogout(true);

                var analyticsData = Analytics(context);
                // Analytics(context) can return null, as seen in subclasses that fall back with
                // ??; nothing is sent in that case.
                if (analyticsData != null)
                {
                    Ctrl.API.SendTrackAnalytics(analyticsData, context.Cts.Token);
                }
                // Returns before InvalidateRibbon, so the ribbon is refreshed only on the login
                // path.
                return;
            }
            else
            {
                // The UI app is launched only when no such process exists for the current session.
                if (!ProcessUtils.IsProcessRunningForCurrentSession(Ctrl.WP.AppContext.UIAppExeName))
                {
                    LogHelper.Info($"Process {Ctrl.WP.AppContext.UIAppExeName} not running.");
                    AddinManager.RunUIApp(Ctrl.WP.AppContext.UIAppExeName);
                }
                else
                {
                    LogHelper.Info($"Process {Ctrl.WP.AppContext.UIAppExeName} running, create showLogin command.");
                    // An already running UI app is reached through the commands file with a
                    // "showLogin" command instead.
                    AddinUtils.WriteCommandToCommandsFile("showLogin",
                        ElectronModel.CreateDefault());
                }
            }

            // Refreshes the ribbon so the label and icon are re-read after a login request.
            Ctrl.UI.InvalidateRibbon();
        }

        public override Bitmap GetBitmap(ICallContext context)
        {
            return Ctrl.WP.IsLoggedIn() ? Resources.Logout_32x32 : Resources.User_32x32;
        }

        public override string GetLabel(ICallContext context)
        {
            return Ctrl.WP.IsLoggedIn()
                ? Ctrl.RM.GetString("LogoutButton")
                : Ctrl.RM.GetString(Ctrl.WasSessionExpired ? "SignBackInButton" : "LoginButton");
        }

        public override bool IsEnabled(ICallContext context)
        {
            return true;
        }

        public override bool IsLoggedOutVisible(ICallContext context)
        {
            return true;
        }
    }
}
