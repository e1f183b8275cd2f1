/*
 * Menu handler for the "getting_started" item. A click logs the action and passes the "insights"
 * command with a new ElectronModel to AddinUtils.WriteCommandToCommandsFile, logging any exception
 * instead of letting it escape. The item shows no bitmap and stays enabled and visible while
 * logged out.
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
    /// Asks the desktop app to open the insights view
    /// </summary>
    [MenuHandler(Names = new[] { "getting_started" })]
    public class GettingStarted : MenuHandlerBase
    {
        public override async Task Do(ICallContext context)
        {
            LogHelper.Info(nameof(GettingStarted));
            try { AddinUtils.WriteCommandToCommandsFile("insights", new ElectronModel()); }
            catch (Exception ex) { ExceptionUtils.LogExceptionError(ex, nameof(GettingStarted)); }
        }

        public override Bitmap GetBitmap(ICallContext context)
        {
            return null;
        }

        public override string GetLabel(ICallContext context)
        {
            // This label is a fixed literal, not a resource lookup like the labels of the other
            // option items.
            return "Getting Started";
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
