using AddinAPI;
using AddinInterfaces.Interfaces;
using System.Drawing;
using System.Text;

namespace AddinMenu.MenuHandlers.Publish
{
    /// <summary>
    /// The new-design manager takes its behaviour from ManageEmbeddedItemsBase. It uses the same
    /// label and analytics event as the older design. Connect's menu item opens it too.
    /// </summary>
    [MenuHandler(Names = new[] { "manage_embedded_ranges_connect" })]
    public class ManagePublishedObjectsV2 : ManageEmbeddedItemsBase
    {
        public override Bitmap GetBitmap(ICallContext context)
        {
            return null;
        }

        public override string GetLabel(ICallContext context)
        {
            return Ctrl.RM.GetString("ManagePublishedItemsButton");
        }

        protected override AnalyticsData Analytics(ICallContext context)
        {
            return new AnalyticsDataExcel(AnalyticsConstants.OPEN_PUBLISH_MANAGEMENT, context);
        }
    }
}
