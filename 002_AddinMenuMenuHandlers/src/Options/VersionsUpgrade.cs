/*
 * Menu buttons that launch the latest release's installer path when the installed version is not
 * the newest. UpgradeVersion sends analytics without awaiting them and then runs the release path.
 * When IsVisibleByRole is false, it first asks GetElectronNewVersion and runs the path only if the
 * reply's command is "downloadNewVersion". ConnectUpgradeVersion reuses that flow under another
 * menu name, adds IsVisibleByRole being false to the base visibility rule, and always sends its
 * own analytics constant.
 */
using AddinAPI;

using AddinInterfaces.Interfaces;

using AddinMenu.Properties;


using DotNetUtils;
using Talvezo.DotNet.WinUtils;


using System;
using System.Drawing;
using System.Threading.Tasks;
using ProcessUtils = Talvezo.DotNet.WinUtils.ProcessUtils;

namespace AddinMenu.MenuHandlers.Options;

[MenuHandler(Names = new[] { "upgrade_version" })]
public class UpgradeVersion : MenuHandlerBase
{
    public override async Task Do(ICallContext context)
    {
        if (IsRunningOrLoading(context))
        {
            return;
        }
        try
        {
            var analyticsData = Analytics(context);
            // The returned task is not awaited, so the upgrade goes ahead whether or not the
            // analytics send completes.
            Ctrl.API.SendTrackAnalytics(analyticsData, context.Cts.Token); //no wait

            // A missing manager, release or path ends the method with no launch and no message.
            if (AddinManager?.LatestRelease?.Path != null)
            {
                if (!IsVisibleByRole())
                {
                    var info = await Ctrl.ExternalAppAPI.GetElectronNewVersion(new AddinInterfaces.Models.Electron.ElectronModel(System.Guid.NewGuid().ToString(), null),
                        context.Cts.Token);
                    // Returns to the UI thread after the external call, before logging and
                    // starting the process.
                    await Ctrl.UI.SynchronizationContext;

                    // A null reply or any other command is treated as the user declining.
                    if (info?.Command == "downloadNewVersion")
                    {
                        LogHelper.Info($"Downloading {AddinManager!.LatestRelease!.Path}");
                        ProcessUtils.ShellRun(AddinManager!.LatestRelease!.Path!);
                    }
                    else
                    {
                        LogHelper.Info("User canceled the update");
                    }
                }
                else
                {
                    LogHelper.Info($"Downloading {AddinManager!.LatestRelease!.Path}");
                    ProcessUtils.ShellRun(AddinManager!.LatestRelease!.Path!);
                }
            }
        }
        catch (Exception ex)
        {
            Ctrl.Alerts.ErrorMessage(ex.Message);
        }
        finally
        {
            Ctrl.UI.EndOperation();
        }
    }

    public override Bitmap? GetBitmap(ICallContext context)
    {
        // VersionsUpdate image when IsVisibleByRole is true, NewVersion_connect otherwise.
        return IsVisibleByRole() ? AddinMenu.Properties.Resources.VersionsUpdate_48x48 : AddinMenu.Properties.Resources.NewVersion_connect_48x48;
    }

    public override string GetLabel(ICallContext context)
    {
        return Ctrl.RM.GetString(nameof(AddinMenu.Properties.Resources.NewVersionButton));
    }

    public override bool IsEnabled(ICallContext context)
    {
        return !IsRunningOrLoading(context, false);
    }

    public override bool IsVisible(ICallContext context)
    {
        // Hidden when there is no manager or version notifications are off, regardless of the
        // installed version.
        if (AddinManager == null || AddinManager.DisableVersionNotifications)
        {
            return false;
        }
        return !IsLatest();
    }

    public override string GetToolTip(ICallContext context)
    {
        return Ctrl.RM.GetString(nameof(AddinMenu.Properties.Resources.UpgradeVersionTooltip));
    }

    // If the version check throws, the error is logged and the method reports latest, so IsVisible
    // hides the button instead of failing.
    private bool IsLatest()
    {
        try
        {
            return AddinManager.IsLatestVersion();
        }
        catch (Exception ex)
        {
            ex.LogExceptionError("IsLatest");
        }
        return true;
    }

    protected override AnalyticsData Analytics(ICallContext context)
    {
        // Uses the base analytics when it returns one, otherwise an UPGRADE_VERSION event for this
        // context.
        return base.Analytics(context) ?? new AnalyticsDataExcel(AnalyticsConstants.UPGRADE_VERSION, context);
    }
}

[MenuHandler(Names = new[] { "upgrade_version_connect" })]
public class ConnectUpgradeVersion : UpgradeVersion
{
    public override bool IsVisible(ICallContext context)
    {
        // Short-circuit evaluation means that when IsVisibleByRole is true, the base check,
        // including IsLatestVersion, is not run.
        return !IsVisibleByRole() && base.IsVisible(context);
    }

    protected override AnalyticsData Analytics(ICallContext context)
    {
        // Builds its own event and never consults the base implementation.
        return new AnalyticsDataExcel(AnalyticsConstants.UPGRADE_VERSION_CONNECT, context);
    }
}
