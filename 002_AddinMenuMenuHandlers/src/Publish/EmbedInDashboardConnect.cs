/*
 * Menu handler registered as "embed_new_item_connect" that supplies a text-only entry with a
 * resource label. Visibility comes from the shared connect check called with true, and enabling
 * depends on the file-and-loading check.
 */
using AddinAPI;
using AddinInterfaces.Interfaces;
using DotNetUtils;
using System.Drawing;

namespace AddinMenu.MenuHandlers.Publish
{
    [MenuHandler(Names = new[] { "embed_new_item_connect" })]
    public class EmbedInDashboardConnect : EmbedInDashboardBase
    {
        public override Bitmap GetBitmap(ICallContext context)
        {
            // No bitmap is supplied, so this entry has no image.
            return null;
        }

        public override string GetLabel(ICallContext context)
        {
            return Ctrl.RM.GetString("CreateEmbeddedRangeConnectMenuItemTitle");
        }

        public override bool IsVisible(ICallContext context) => IsEmbeddedRangeMenuItemVisibleForConnect(context, true);

        public override bool IsEnabled(ICallContext context)
        {
            // Blocks until the asynchronous file-and-loading check completes.
            return IsValidFileAndNotLoading(context).Result;
        }
    }
}
