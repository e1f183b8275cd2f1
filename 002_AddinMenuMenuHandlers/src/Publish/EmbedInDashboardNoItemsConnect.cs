/*
 * Menu handler registered as "embed_new_no_items_connect" that uses the drop-down's image and
 * title. It differs from the item-connect handler by passing false to the visibility check.
 */
using AddinAPI;
using AddinInterfaces.Interfaces;
using DotNetUtils;
using System.Drawing;

namespace AddinMenu.MenuHandlers.Publish
{
    [MenuHandler(Names = new[] { "embed_new_no_items_connect" })]
    public class EmbedInDashboardNoItemsConnect : EmbedInDashboardBase
    {
        public override Bitmap GetBitmap(ICallContext context) => Properties.Resources.Publish_Items_new_connect_48x48;

        public override string GetLabel(ICallContext context) => Ctrl.RM.GetString("EmbedInDashboardConnectRibbonTitle");

        public override bool IsVisible(ICallContext context) => IsEmbeddedRangeMenuItemVisibleForConnect(context, false);

        // Blocks synchronously on the same file-and-loading check as the item-connect handler.
        public override bool IsEnabled(ICallContext context) => IsValidFileAndNotLoading(context).Result;
    }
}
