/*
 * Routes one dashboard-embedding menu entry to one of two handlers, choosing between them on every
 * call by a feature flag. Init builds both handlers and copies the facade's own properties into
 * each, so it must run before any other member is called. Each override then delegates to
 * whichever handler the flag selects, so flipping the flag changes the label, icon, state and
 * action with no re-initialisation. The second handler shows no icon, takes its label from
 * resources and is enabled only for a valid file that is not loading.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using AddinAPI;
using AddinInterfaces.Interfaces;

namespace AddinMenu.MenuHandlers.Publish;

[MenuHandler(Names = new[] { "published_objects_dashboards" })]
public class EmbedNewItemFacade : MenuHandlerBase
{
    private EmbedNewItem _embedNewItemHandler;
    private EmbedNewItemV2 _embedNewItemHandlerV2;

    public override void Init()
    {
        base.Init();
        _embedNewItemHandler = new EmbedNewItem();
        _embedNewItemHandler.InitPropertiesFromOtherHandler(this);
        _embedNewItemHandlerV2 = new EmbedNewItemV2();
        _embedNewItemHandlerV2.InitPropertiesFromOtherHandler(this);
    }

    public override async Task Do(ICallContext context)
    {
        await GetMenuHandler().Do(context);
    }

    public override Bitmap GetBitmap(ICallContext context) => GetMenuHandler().GetBitmap(context);

    public override string GetLabel(ICallContext context) => GetMenuHandler().GetLabel(context);

    public override bool IsEnabled(ICallContext context) => GetMenuHandler().IsEnabled(context);

    public override bool IsVisible(ICallContext context) => GetMenuHandler().IsVisible(context);

    public override string GetToolTip(ICallContext context) => GetMenuHandler().GetToolTip(context);

    protected override AnalyticsData Analytics(ICallContext context) => GetMenuHandler().GetAnalytics(context);

    // The flag is read on each call rather than cached in Init, so a change takes effect the next
    // time the ribbon queries any member.
    private MenuHandlerBase GetMenuHandler() => Ctrl.AddinManager.HasFeatureFlag("enable_published_item_new_design") ? _embedNewItemHandlerV2 : _embedNewItemHandler;
}

public class EmbedNewItemV2 : EmbedInDashboardBase
{
 
    public override Bitmap GetBitmap(ICallContext context)
    {
        return null;
    }

    public override string GetLabel(ICallContext context)
    {
        return Ctrl.RM.GetString("AddDashboardButton");
    }

    public override bool IsEnabled(ICallContext context)
    {
        // Result blocks the calling thread until the asynchronous file check completes.
        return IsValidFileAndNotLoading(context).Result;
    }
}
