/*
 * Implements a checkbox menu entry that records whether the active document refreshes its data
 * when opened. Do is empty; the checkbox callbacks write and read a per-document flag in data
 * storage. The entry is visible only in new-functions mode.
 */
using AddinAPI;
using AddinInterfaces.Interfaces;
using DotNetUtils;
using System;
using System.Threading.Tasks;
using Talvezo.DotNet.WinUtils;

namespace AddinMenu.MenuHandlers.RefreshTriggers;

[MenuHandler(Names = new[] { "refresh_onopen_triggers_menu" })]
public class RefreshOnOpen : Reports.ReportBase
{
    public override async Task Do(ICallContext context)
    {
    }

    public override async Task OnCheckBoxDo(ICallContext context, bool val)
    {
        try
        {
            // Resumes on the UI synchronization context before the document's storage is written.
            await context.UI.SynchronizationContext;
            Ctrl.DataStorage.SetRefreshDataOnOpen(context.RunningApp.Document, val);
        }
        catch (Exception e)
        {
            ExceptionUtils.LogExceptionError(e, "OnCheckBoxDo");
        }
    }

    public override bool GetCheckBoxPressed(ICallContext context)
    {
        try
        {
            // The null-conditional chain makes a missing context, app or document read as
            // unchecked rather than throwing.
            var doc = context?.RunningApp?.Document;
            return doc != null && ( Ctrl.DataStorage.IsRefreshDataOnOpen(doc).ToBoolOrDefault() );
        }
        catch (Exception e)
        {
            ExceptionUtils.LogExceptionError(e, "GetCheckBoxPressed");
        }

        // Also reached after a logged exception, so a failed read leaves the box unchecked.
        return false;
    }

    public override System.Drawing.Bitmap GetBitmap(ICallContext context)
    {
        return null;
    }

    public override string GetLabel(ICallContext context)
    {
        return Ctrl.RM.GetString("RefreshDataOnFileOpen");
    }

    public override bool IsVisible(ICallContext context)
    {
        return Ctrl.WP.IsNewFunctionsMode(context);
    }
}
