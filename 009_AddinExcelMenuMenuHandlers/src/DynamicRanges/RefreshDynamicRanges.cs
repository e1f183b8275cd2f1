/*
 * Ribbon checkbox that turns updating of dynamic ranges on refresh on or off for the active
 * document. Clicks arrive through OnCheckBoxDo, which confirms the new state in a message box,
 * invalidates the ribbon and saves the flag in DataStorage. GetCheckBoxPressed reads the same
 * per-document flag back when the ribbon asks for the box state, so Do has no work.
 */
using AddinAPI;
using AddinInterfaces.Interfaces;
using DotNetUtils;
using System;
using Talvezo.DotNet.WinUtils;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;

namespace AddinExcelMenu.MenuHandlers.DynamicRanges
{
    [MenuHandler(Names = new string[] { "refresh_dynamic_ranges", "refresh_dynamic_ranges_connect" })]
    public class RefreshDynamicRanges : DynamicRangesViewBase
    {
        [SuppressMessage("Reliability", "VSTHRD100:Avoid async void methods", Justification = "Delegate.")]
        public override async Task Do(ICallContext context)
        {
            // This is checkbox - nothing to do here
        }

        [SuppressMessage("Usage", "VSTHRD100:Avoid async void methods", Justification = "Delegate.")]
        public override async Task OnCheckBoxDo(ICallContext context, bool val)
        {
            try
            {
                // Switching to the UI context first lets the modal message box and the ribbon
                // invalidation run there.
                await context.UI.SynchronizationContext;

                string s = string.Empty;
                if (val)
                {
                    s = Ctrl.RM.GetString("UpdateDynamicRangesOnRefresh");
                }
                else
                {
                    s = Ctrl.RM.GetString("DoNotUpdateDynamicRangesOnRefresh");
                }
                // The box blocks until dismissed, and an exception from it or from the ribbon call
                // skips the save below, leaving the stored flag unchanged.
                System.Windows.Forms.MessageBox.Show(s, Ctrl.RM.GetString("AppTitle"), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);

                Ctrl.UI.InvalidateRibbon();

                Ctrl.DataStorage.SetEnableDynamicRangeRefresh(context.RunningApp.Document, val);
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, "RefreshDynamicRanges --> OnCheckBoxDo");
            }
        }

        public override bool GetCheckBoxPressed(ICallContext context)
        {
            try
            {
                // Without a context or an open document there is no flag to read, so the box shows
                // unchecked.
                if (context == null || context.RunningApp?.Document == null)
                { return false; }
                // The stored value is converted with false as its default.
                return Ctrl.DataStorage.IsEnableDynamicRangeRefresh(context.RunningApp.Document).ToBoolOrDefault(false);
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, "RefreshDynamicRanges --> GetCheckBoxPressed");
            }
            return false;
        }

        public override System.Drawing.Bitmap GetBitmap(ICallContext context)
        {
            return null;
        }

        public override string GetLabel(ICallContext context)
        {
            return Ctrl.RM.GetString("EnableRefreshDynamicRanges");
        }
    }
}
