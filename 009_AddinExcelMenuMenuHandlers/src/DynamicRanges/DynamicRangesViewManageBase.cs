/*
 * Base for handlers that open the dynamic ranges pane to manage existing ranges. Do runs the
 * parent class's Do first, then moves to the UI context and shows the pane through a blocking
 * Send. A busy or loading add-in makes the click a no-op.
 */
using AddinInterfaces.Interfaces;
using DotNetUtils;
using Talvezo.DotNet.WinUtils;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;

namespace AddinExcelMenu.MenuHandlers.DynamicRanges
{
    public abstract class DynamicRangesViewManageBase : DynamicRangesViewBase
    {
        [SuppressMessage("Usage", "VSTHRD100:Avoid async void methods", Justification = "Cannot change Menu Item signature")]
        public override async Task Do(ICallContext context)
        {
            if (IsRunningOrLoading(context))
            { return; }
            try
            {
                await base.Do(context);
                await Ctrl.UI.SynchronizationContext;
                LogHelper.Info("DynamicRangesViewManageBase->click");

                context.UI.SynchronizationContext.Send(ShowDynamicRangesView, context);
            }
            catch (Exception ex)
            {
                // Any failure, including one from the parent Do, is shown to the user as its
                // message only.
                Ctrl.Alerts.ErrorMessage(ex.Message);
            }
        }

        public override string GetLabel(ICallContext context)
        {
            return Ctrl.RM.GetString("ManageButton");
        }

        private void ShowDynamicRangesView(object c)
        {
            ShowHidePane(c as ICallContext, true);
        }
    }
}
