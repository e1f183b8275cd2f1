/*
 * Ribbon handler that lets the user pick a dynamic range schema to recover and then opens it in
 * the dynamic ranges pane. It replaces the inherited Do entirely: after the busy check and an
 * analytics event, it shows the RecoverDynamicRange dialog modally. Only on OK does it hand the
 * chosen SchemaToRecover to the inherited ShowDynamicRangesPane, which adds it to the pane's HTML
 * control.
 */
using AddinAPI;
using AddinExcelMenu.AddinForms.DynamicRanges.Recovery;
using AddinInterfaces.Interfaces;
using DotNetUtils;
using System;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace AddinExcelMenu.MenuHandlers.DynamicRanges
{
    [MenuHandler(Names = new string[] { "dynamic_ranges_recover_ribbon", "dynamic_ranges_recover_ribbon_connect" })]
    public class DynamicRangesRecover : DynamicRangesViewAddBase
    {
        public override async Task Do(ICallContext context)
        {
            LogHelper.Info("DynamicRangesRecover");
            if (IsRunningOrLoading(context))
            { return; }
            Ctrl.API.SendTrackAnalytics(
                new AnalyticsDataExcel(AnalyticsConstants.DYNAMIC_RANGE_RECOVER, context),
                context.Cts.Token);

            try
            {
                // The dialog is not disposed until the pane call finishes, because the await sits
                // inside the using block.
                using (var dlg = new RecoverDynamicRange() { ControlObjects = Ctrl, Context = context })
                {
                    if (dlg.ShowDialog() == DialogResult.OK)
                    {
                        await ShowDynamicRangesPane(context, dlg.SchemaToRecover);
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures from the dialog are only logged here; the pane call handles its own
                // errors with an alert.
                ExceptionUtils.LogExceptionError(ex, nameof(DynamicRangesRecover) + ex.Message);
            }
        }

        public override System.Drawing.Bitmap GetBitmap(ICallContext context)
        {
            return null;
        }

        public override string GetLabel(ICallContext context)
        {
            return Ctrl.RM.GetString("RecoverButton");
        }

        protected override Microsoft.Office.Interop.Excel.Range GetRange(ICallContext context)
        {
            return null;
        }
    }
}
