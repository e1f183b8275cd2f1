/*
 * Menu handler for the pp_refresh_split_button_connect name; clicking it finishes immediately,
 * GetBitmap returns null and GetLabel returns an empty string.
 */
#region Usings

using AddinAPI;
using AddinInterfaces.Interfaces;
using AddinMenu.MenuHandlers;
using AddinPowerPointMenu.Properties;
using System.Drawing;
using System.Threading.Tasks;

#endregion

namespace AddinPowerPointMenu.MenuHandlers
{
    [MenuHandler(Names = new[] { "pp_refresh_split_button_connect" })]
    public class RefreshGroupConnect : MenuHandlerBase
    {
        public override Task Do(ICallContext context)
        {
            // No work is scheduled; the completed task is returned directly.
            return Task.CompletedTask;
        }

        public override Bitmap GetBitmap(ICallContext context)
        {
            return null;
        }

        public override string GetLabel(ICallContext context)
        {
            return string.Empty;
        }
    }
}
