/*
 * A menu handler for "export_root_connect" that shows a localized label but has no image and no
 * action of its own.
 */
using AddinAPI;
using AddinInterfaces.Interfaces;
using System.Drawing;
using System.Threading.Tasks;

namespace AddinMenu.MenuHandlers
{
    [MenuHandler(Names = new[] { "export_root_connect" })]
    public class ExportRootConnect : MenuHandlerBase
    {
        public override async Task Do(ICallContext context)
        {
        }

        public override Bitmap GetBitmap(ICallContext context)
        {
            return null;
        }

        public override string GetLabel(ICallContext context)
        {
            return Ctrl.RM.GetString("ExportRoot");
        }

        public override bool IsVisible(ICallContext context)
        {
            // Visibility is inverted: the button shows only when the role check returns false.
            return !IsVisibleByRole();
        }
    }
}
