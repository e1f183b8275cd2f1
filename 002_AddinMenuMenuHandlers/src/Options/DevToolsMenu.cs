/*
 * Registers the "options_ribbon_advanced" menu entry labelled "Dev Options". Invoking it does
 * nothing, and whether it is shown is decided entirely by the role check in IsVisibleByRole.
 */
using System.Drawing;
using System.Threading.Tasks;
using AddinAPI;
using AddinInterfaces.Interfaces;

namespace AddinMenu.MenuHandlers.Options
{
    [MenuHandler(Names = new[] { "options_ribbon_advanced" })]
    public class DevToolsMenu: MenuHandlerBase
    {
        public async override Task Do(ICallContext context)
        {
        }

        public override Bitmap GetBitmap(ICallContext context)
        {
            return null;
        }

        public override string GetLabel(ICallContext context)
        {
            return "Dev Options";
        }

        public override bool IsVisible(ICallContext context)
        {
            return IsVisibleByRole();
        }
    }
}
