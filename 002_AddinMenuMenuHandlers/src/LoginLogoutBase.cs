/*
 * Shared tooltip for login/logout handlers, built from Ctrl.WP's login state and resource strings
 * from Ctrl.RM.
 */
using AddinInterfaces.Interfaces;
using AddinMenu.Properties;
using DotNetUtils;
using AddinAPI;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Electron;
using Talvezo.DotNet.WinUtils;
using ExcelExtensions;


namespace AddinMenu.MenuHandlers
{
    public abstract class LoginLogoutBase : MenuHandlerBase
    {
        public override string GetToolTip(ICallContext context)
        {
            if (Ctrl.WP.IsLoggedIn())
            {
                // The user name is appended after a space, giving the LoggedInStatus text followed
                // by ConfigSettings.UserName.
                return Ctrl.RM.GetString("LoggedInStatus") + " " + Ctrl.WP.ConfigSettings.UserName;
            }
            else
            {
                // When logged out, an expired session selects the signed-out wording instead of
                // the plain logged-out one.
                return Ctrl.RM.GetString(Ctrl.WasSessionExpired ? "SignedOutStatus" : "LoggedOutStatus");
            }
        }
    }
}
