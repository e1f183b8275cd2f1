/*
 * Same behaviour as Account, registered under "pp_account_connect": a no-op click, the fixed
 * "Account" label, always visible and enabled, and the icon chosen by IsVisibleByRole(). The
 * tooltip is inherited from LoginLogoutBase.
 */
using AddinInterfaces.Interfaces;
using System.Drawing;
using AddinInterfaces.Models;
using System.Threading.Tasks;
using AddinAPI;
using AddinInterfaces.Models.Electron;
using Talvezo.DotNet.WinUtils;
using AddinMenu.Properties;

namespace AddinMenu.MenuHandlers
{
    [MenuHandler(Names = new[] { "pp_account_connect" })]
    public class AccountConnect : LoginLogoutBase
    {
        public override Task Do(ICallContext context)
        {
            return Task.CompletedTask;
        }

        public override Bitmap GetBitmap(ICallContext context)
        {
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
