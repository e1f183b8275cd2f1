using AddinAPI;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models.Electron;
using DotNetUtils;
using System;
using System.Drawing;
using System.Threading.Tasks;

namespace AddinMenu.MenuHandlers;

/// <summary>A Connect button that opens one of the desktop app's windows; shown by its groups' rule.</summary>
public abstract class ConnectWindowButton : MenuHandlerBase
{
    protected abstract string LabelName { get; }

    protected abstract Task Open(ICallContext context, ElectronModel model);

    public override async Task Do(ICallContext context)
    {
        try
        {
            await Open(context, new ElectronModel(Guid.NewGuid().ToString()));
        }
        catch (Exception e)
        {
            e.LogExceptionError($"{GetType().Name} -> {nameof(Do)}");
        }
    }

    public override Bitmap GetBitmap(ICallContext context) => null;

    public override string GetLabel(ICallContext context) => Ctrl.RM.GetString(LabelName);

    public override bool IsVisible(ICallContext context) => !IsVisibleByRole();

    public override bool IsEnabled(ICallContext context) => true;
}

/// <summary>The feedback (gift) window; its group holds this button only and shows with it.</summary>
[MenuHandler(Names = new[] { "gift_connect", "additional_root_connect" })]
public class GiftConnect : ConnectWindowButton
{
    protected override string LabelName => "GiftButton";

    protected override Task Open(ICallContext context, ElectronModel model)
    {
        SendTrackAnalytics(context, AnalyticsConstants.GIFT_OPEN);
        return Ctrl.ExternalAppAPI.OpenGiftModal(model, context.Cts.Token);
    }
}

/// <summary>The window that invites a user to the organization.</summary>
[MenuHandler(Names = new[] { "invite_user_connect" })]
public class InviteUserConnect : ConnectWindowButton
{
    protected override string LabelName => "InviteUserButton";

    protected override Task Open(ICallContext context, ElectronModel model) => Ctrl.ExternalAppAPI.CreateUserInvitation(model, context.Cts.Token);
}
