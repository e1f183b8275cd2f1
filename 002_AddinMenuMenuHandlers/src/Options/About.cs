/*
 * Menu handler for the "about_ribbon" item. A click logs the action, then passes the
 * "openSettings" command with a new ElectronModel to AddinUtils.WriteCommandToCommandsFile. Any
 * exception from that call is logged rather than rethrown. The item has no bitmap and is enabled
 * and shown even when logged out.
 */
using AddinAPI;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models.Electron;
using AddinMenu.MenuHandlers;
using AddinMenu.MenuHandlers.Options;
using DotNetUtils;
using System;
using System.Drawing;
using System.Threading.Tasks;

namespace AddinMenu.MenuHandlers.Options
{
    /// <summary>
    /// Asks the desktop app to open its settings view
    /// </summary>
    [MenuHandler(Names = new[] { "about_ribbon" })]
    public class About : MenuHandlerBase
    {
        public override async Task Do(ICallContext context)
        {
            LogHelper.Info(nameof(About));
            try { AddinUtils.WriteCommandToCommandsFile("openSettings", new ElectronModel()); }
            catch (Exception ex) { ExceptionUtils.LogExceptionError(ex, nameof(About)); }
        }

        public override Bitmap GetBitmap(ICallContext context)
        {
            return null;
        }

        public override string GetLabel(ICallContext context)
        {
            // The label is looked up from the resource manager under the "AboutButton" key, not
            // taken from a fixed string.
            return Ctrl.RM.GetString("AboutButton");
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
