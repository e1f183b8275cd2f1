/*
 * Ribbon handler that opens a help task pane for dynamic ranges. Do checks that nothing is running
 * or loading, records an analytics event, then runs ShowHidePane on the UI context through a
 * blocking Send. It passes false to ShowHidePane, where the manage and add handlers pass true. The
 * base class builds the pane content through CreateUserControl, which supplies a HelpControl
 * sharing this handler's Ctrl.
 */
using AddinAPI;
using AddinMenu.MenuHandlers;
using AddinMenu.MenuHandlers.Help;
using AddinInterfaces.Interfaces;
using DotNetUtils;
using Talvezo.DotNet.WinUtils;
using System;
using System.Drawing;
using System.Threading.Tasks;

namespace AddinExcelMenu.MenuHandlers.DynamicRanges
{
    [MenuHandler(Names = new string[] { "dynamic_ranges_help_ribbon", "dynamic_ranges_help_ribbon_connect" })]
    public class DynamicRangesHelp : MenuPaneBase
    {
        public override Task Do(ICallContext context)
        {
            LogHelper.Info("DynamicRangesHelp");
            // Returning early also skips the analytics call, so a blocked click is not tracked.
            if (IsRunningOrLoading(context))
            { return Task.CompletedTask; }

            Ctrl.API.SendTrackAnalytics(
                new AnalyticsDataExcel(AnalyticsConstants.DYNAMIC_RANGE_HELP_RIBBON, context),
                context.Cts.Token);

            try
            {
                // Send runs ShowHelpView synchronously on the UI context with the call context as
                // its state, so the pane call has finished before Do returns a completed task;
                // exceptions that reach here are logged, not rethrown.
                context.UI.SynchronizationContext.Send(ShowHelpView, context);
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, "DynamicRangesHelp" + ex.Message);
            }

            return Task.CompletedTask;
        }

        private void ShowHelpView(object c)
        {
            ShowHidePane(c as ICallContext, false);
        }

        public override Bitmap GetBitmap(ICallContext context)
        {
            return null;
        }

        protected override string PaneName => "Dynamic Ranges Help";

        protected override object CreateUserControl(ICallContext cntx)
        {
            return new HelpControl() { Ctrl = Ctrl };
        }

        public override string GetLabel(ICallContext context)
        {
            return Ctrl.RM.GetString("HelpButton");
        }
    }
}
