/*
 * Ribbon menu handler registered under the name "account": clicking it does nothing, and it is
 * always visible and enabled with the fixed label "Account". The icon depends on role visibility,
 * and the tooltip comes from LoginLogoutBase's login status.
 */
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using DotNetUtils;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using AddinMenu.Properties;
using AddinAPI;
using AddinInterfaces.Models.Electron;
using Talvezo.DotNet.WinUtils;

namespace AddinMenu.MenuHandlers
{
    [MenuHandler(Names = new[] { "account" })]
    public class Account : LoginLogoutBase
    {
        public override Task Do(ICallContext context)
        {
            return Task.CompletedTask;
        }

        public override Bitmap GetBitmap(ICallContext context)
        {
            // When IsVisibleByRole() is true the user icon is shown; otherwise the account-connect
            // icon is shown.
            return IsVisibleByRole() ? Resources.User_48x48 : Resources.Account_connect_48x48;
        }

        public override string GetLabel(ICallContext context)
        {
            return "Account";
        }

        public override bool IsVisible(ICallContext context)
        {
            return true;
        }

        public override bool IsEnabled(ICallContext context)
        {
            return true;
        }
    }
}
