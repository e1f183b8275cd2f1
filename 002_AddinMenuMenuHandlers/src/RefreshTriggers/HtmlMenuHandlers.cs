/*
 * Provides two menu handlers for refresh triggers, which are cells named with the trigger prefix.
 * The add handler names each cell of the selection that lacks such a name. The manage handler
 * gathers range objects by that same prefix and shows them in a modal dialog. Both handlers log
 * and swallow any exception, so a failure stays inside Do.
 */
using System;
using System.Threading.Tasks;
using AddinInterfaces.Interfaces;
using AddinMenu.MenuHandlers.Publish;
using AddinMenu.Properties;
using AddinAPI;
using AddinInterfaces.Models;
using DotNetUtils;
using ExcelExtensions;
using Microsoft.Office.Interop.Excel;

namespace AddinMenu.MenuHandlers.RefreshTriggers;

[MenuHandler(Names = new[] { "manage_refresh_triggers_menu" })]
public class ManageRefreshTriggersObjects : HtmlPublishBase
{
    public override async Task Do(ICallContext context)
    {
        LogHelper.Info("AddToRefreshTriggerMenu");
        SendTrackAnalytics(context, AnalyticsConstants.MANAGE_REFRESH_TRIGGERS);
        try
        {
            // Looks up ranges by the same prefix that the add handler writes into cell names.
            var rangeList = GetRangeObjects(context, RefreshTriggerNames.TriggerRefreshPrefix);
            // The using declaration disposes the dialog when Do returns, which happens after the
            // modal ShowDialog has closed.
            using var dashboard = new ManageNamedRangeObjects
            {
                Text = "Manage Refresh Triggers",
                Context = context,
                ControlObjects = Ctrl,
                Items = rangeList
            };
            dashboard.ShowDialog(AddinManager.CurrentContext().ActiveWin32Window());
        }
        catch (Exception e)
        {
            ExceptionUtils.LogExceptionError(e, "AddToRefreshTriggerMenu");
        }
    }

    public override System.Drawing.Bitmap GetBitmap(ICallContext context)
    {
        return null;
    }

    public override string GetLabel(ICallContext context)
    {
        return Ctrl.RM.GetString("ManageRefreshTriggersButton");
    }
}

[MenuHandler(Names = new[] { "add_to_refresh_trigger_menu" })]
public class AddToRefreshTriggerMenu : HtmlPublishBase
{
    public override async Task Do(ICallContext context)
    {
        LogHelper.Info("AddToRefreshTriggerMenu");
        try
        {
            var range = context.RunningApp.App.AsExcelApp().SelectionIntersectWithUsedRange();
            // The selection is intersected with the used range, so a selection lying wholly
            // outside used cells counts as empty and stops here with an error.
            if (range.IsNullOrEmpty())
            {
                Ctrl.Alerts.ErrorMessage(Ctrl.RM.GetString("NoRangeSelected"));
                return;
            }
            if (IsCurrentSheetProtected(context))
            {
                Ctrl.Alerts.InfoMessage(Ctrl.RM.GetString("OperationDisabledSheetProtected"));
                return;
            }

            // Analytics are sent only after both checks pass, so rejected attempts are not
            // tracked.
            SendTrackAnalytics(context, AnalyticsConstants.ADD_REFRESH_TRIGGER);
            // The millisecond timestamp is incremented once per named cell, keeping names unique
            // within a run; three unnamed cells starting at 1000 get suffixes 1000, 1001 and 1002.
            var timestamp = DateUtils.UnixTimestampMilliseconds(DateTime.UtcNow);
            foreach (Range cell in range.Cells)
            {
                // The match is case-insensitive, and cells that already carry a trigger name keep
                // it, so running the command again on the same cells adds no new names.
                if (!cell.TryGetName().ContainsNoCase(RefreshTriggerNames.TriggerRefreshPrefix))
                {
                    LogHelper.Info("Set name for " + cell.TryGetAddress());
                    cell.TrySetName($"{RefreshTriggerNames.TriggerRefreshPrefix}_{(timestamp++)}");
                }
            }
        }
        catch (Exception e)
        {
            ExceptionUtils.LogExceptionError(e, "AddToRefreshTriggerMenu");
        }
    }

    public override System.Drawing.Bitmap GetBitmap(ICallContext context)
    {
        return null;
    }

    public override string GetLabel(ICallContext context)
    {
        return Ctrl.RM.GetString("AddRefreshTriggerButton");
    }
}
