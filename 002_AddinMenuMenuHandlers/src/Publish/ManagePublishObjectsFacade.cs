/*
 * Registers the "manage_published_objects" menu entry and forwards every call, from Do to
 * analytics, to one of two inner handlers. Init must run first: it builds both inner handlers and
 * hands each this handler to set it up from. GetMenuHandler chooses between them on every call by
 * the "enable_published_item_new_design" feature flag, so a flag change takes effect on the next
 * call without rebuilding anything.
 */
using AddinAPI;
using AddinInterfaces.Interfaces;
using System;
using System.Drawing;
using System.Threading.Tasks;
using DotNetUtils;

namespace AddinMenu.MenuHandlers.Publish
{
    [MenuHandler(Names = new string[] {
    "manage_published_objects",
})]
    public class ManagePublishObjectsFacade : MenuHandlerBase
    {
        private ManagePublishedObjects _manageEmbeddedItemsMenuHandler;
        private ManagePublishedObjectsV2 _manageEmbeddedItemsMenuHandlerV2;

        public override void Init()
        {
            base.Init();
            // Both handlers are built up front, so a later flag change only changes which existing
            // instance receives the calls.
            _manageEmbeddedItemsMenuHandler = new ManagePublishedObjects();
            _manageEmbeddedItemsMenuHandler.InitPropertiesFromOtherHandler(this);

            _manageEmbeddedItemsMenuHandlerV2 = new ManagePublishedObjectsV2();
            _manageEmbeddedItemsMenuHandlerV2.InitPropertiesFromOtherHandler(this);
        }
        public override async Task Do(ICallContext context)
        {
            await GetMenuHandler().Do(context);
        }
        public override Bitmap GetBitmap(ICallContext context) => GetMenuHandler().GetBitmap(context);

        public override string GetLabel(ICallContext context) => GetMenuHandler().GetLabel(context);
        public override bool IsEnabled(ICallContext context)
        {
            return GetMenuHandler().IsEnabled(context);
        }
        public override bool IsVisible(ICallContext context)
        {
            return GetMenuHandler().IsVisible(context);
        }

        public override string GetToolTip(ICallContext context)
        {
            return GetMenuHandler().GetToolTip(context);
        }

        protected override AnalyticsData Analytics(ICallContext context)
        {
            return GetMenuHandler().GetAnalytics(context);
        }

        private MenuHandlerBase GetMenuHandler()
        {
            // The flag is read on each call, not cached. Until Init has run, both fields are null,
            // and any forwarded call then throws.
            if (Ctrl.AddinManager.HasFeatureFlag("enable_published_item_new_design"))
            {
                return _manageEmbeddedItemsMenuHandlerV2;
            }

            return _manageEmbeddedItemsMenuHandler;

        }
    }
}
