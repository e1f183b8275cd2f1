/*
 * Root entry for the "group_user_info" group: it has no action, no icon and no label, is visible
 * while logged out, and otherwise follows role visibility.
 */
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using System;
using System.Drawing;
using System.Threading.Tasks;
using AddinAPI;
using AddinMenu.Properties;

namespace AddinMenu.MenuHandlers
{
    [MenuHandler(Names = new[] { "group_user_info" })]
    public class PptUserInfoRoot : MenuHandlerBase
    {
        public override async Task Do(ICallContext context)
        {
            await Task.CompletedTask;
        }
        public override Bitmap GetBitmap(ICallContext context)
        {
            // Null icon and null label below, so the entry supplies neither.
            return null;
        }

        public override string GetLabel(ICallContext context)
        {
            return null;
        }

        public override bool IsLoggedOutVisible(ICallContext context)
        {
            return true;
        }

        public override bool IsVisible(ICallContext context)
        {
            // Visibility follows IsVisibleByRole() alone; the click does nothing.
            return IsVisibleByRole();
        }
    }
}
