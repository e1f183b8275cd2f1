/*
 * Shared flow for handlers that add a dynamic range. Do builds a new schema whose ListRange wraps
 * the subclass's GetRange result, sends the subclass's analytics if any, then calls
 * ShowDynamicRangesPane. That method opens the pane on the UI context and passes the schema to the
 * pane's HTML control through AddNew. Subclasses may call ShowDynamicRangesPane directly with a
 * schema of their own.
 */
using AddinExcelMenu.AddinForms.DynamicRanges.Recovery;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models.DynamicRanges;
using DotNetUtils;
using Talvezo.DotNet.WinUtils;
using System;
using System.Threading.Tasks;

namespace AddinExcelMenu.MenuHandlers.DynamicRanges
{
    public abstract class DynamicRangesViewAddBase : DynamicRangesViewBase
    {
        protected abstract Microsoft.Office.Interop.Excel.Range GetRange(ICallContext context);

        public override async Task Do(ICallContext context)
        {
            if (IsRunningOrLoading(context))
            { return; }
            LogHelper.Info("DynamicRangesViewAddBase->click");
            var analytics = Analytics(context);
            // A null analytics object means the subclass tracks nothing for this click.
            if (analytics != null) Ctrl.API.SendTrackAnalytics(analytics, context.Cts.Token);
            await ShowDynamicRangesPane(context, new DynamicRangeSchema()
            {
                ListRange = new ExcelExtensions.SelectedRange(GetRange(context))
            });
        }

        protected virtual async Task ShowDynamicRangesPane(ICallContext context, DynamicRangeSchema dynamicRangeSchema)
        {
            try
            {
                await Ctrl.UI.SynchronizationContext;

                var panel = ShowHidePane(context, true) as Microsoft.Office.Core.CustomTaskPane;
                // If the pane is not a CustomTaskPane or holds a different control, the schema is
                // dropped without any message.
                if (panel?.ContentControl is DynamicRangesHtmlControl ctrl)
                {
                    await Ctrl.UI.SynchronizationContext;
                    await ctrl.AddNew(context, dynamicRangeSchema);
                }
            }
            catch (Exception ex)
            {
                // Errors reach the user with the full exception text, unlike the handlers here
                // that only log.
                Ctrl.Alerts.ErrorMessage("DynamicRangesViewAddBase:" + ex, false, null, null, null);
            }
        }

        public override string GetLabel(ICallContext context)
        {
            return Ctrl.RM.GetString("AddButton");
        }
    }
}
