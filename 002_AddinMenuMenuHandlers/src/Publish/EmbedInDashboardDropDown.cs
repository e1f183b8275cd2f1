/*
 * Drop-down handler registered as "embed_items_drop_down" that shows the 48x48 connect image and
 * the connect ribbon title.
 */
using AddinAPI;
using AddinInterfaces.Interfaces;
using DotNetUtils;
using System.Drawing;

namespace AddinMenu.MenuHandlers.Publish
{
    [MenuHandler(Names = new[] { "embed_items_drop_down" })]
    public class EmbedInDashboardDropDown : EmbeddedItemsBase
    {
        public override Bitmap GetBitmap(ICallContext context) => Properties.Resources.Publish_Items_new_connect_48x48;

        public override string GetLabel(ICallContext context) => Ctrl.RM.GetString("EmbedInDashboardConnectRibbonTitle");

        // Uses the same visibility call, with true, as the item-connect handler.
        public override bool IsVisible(ICallContext context) => IsEmbeddedRangeMenuItemVisibleForConnect(context, true);
    }
}
