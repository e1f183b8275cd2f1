/*
 * Menu root "publish_root_connect" with no action, label or icon; it only decides whether it is
 * shown.
 */
using AddinAPI;
using AddinInterfaces.Interfaces;
using System.Drawing;
using System.Threading.Tasks;

namespace AddinMenu.MenuHandlers.Publish
{
    [MenuHandler(Names = new string[] {
    "publish_root_connect",
})]
    public class PublishItemsConnectRoot : MenuHandlerBase
    {
        public override async Task Do(ICallContext context)
        {

        }
        public override Bitmap GetBitmap(ICallContext context) => null;

        public override string GetLabel(ICallContext context)
        {
            return null;
        }

        public override bool IsVisible(ICallContext context)
        {
            // Shown only when IsVisibleByRole returns false and the
            // "enable_connect_published_items" flag is set.
            return !IsVisibleByRole() && Ctrl.UI.AddinManager.HasFeatureFlag("enable_connect_published_items") ;
        }
    }
}
