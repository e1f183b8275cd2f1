/*
 * Menu item that shows the add-in version in its label. A click does nothing, there is no bitmap,
 * and the item is enabled and visible when logged out.
 */
using AddinAPI;
using AddinInterfaces.Interfaces;
using AddinMenu.MenuHandlers;
using AddinMenu.MenuHandlers.Options;
using DotNetUtils;
using System;
using System.Drawing;


namespace AddinMenu.MenuHandlers.Options
{
    /// <summary>
    /// shows the addin version
    /// </summary>
    [MenuHandler(Names = new[] { "version_ribbon" })]
    public class VersionAddin : MenuHandlerBase
    {
        public override async System.Threading.Tasks.Task Do(ICallContext context)
        {
        }

        public override Bitmap GetBitmap(ICallContext context)
        {
            return null;
        }

        public override string GetLabel(ICallContext context)
        {
            // The label becomes "Version " followed by Ctrl.AppContext.Version. If AppContext is
            // null or reading it throws, an empty string is returned instead.
            try
            {
                if (Ctrl.AppContext != null)
                {
                    return $"Version {Ctrl.AppContext.Version}";
                }
            }
            catch { }
            return "";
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
