/*
 * Opens a modeless dashboard selector for the active chart or the current single-area cell
 * selection. Only one selector is kept per handler. A new request, or the handler's End, closes
 * the previous one first.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using AddinAPI;
using AddinInterfaces.Interfaces;
using AddinUI;
using ExcelExtensions;
using DotNetUtils;
using Talvezo.DotNet.WinUtils.WinForms;
using WinFormsUtils = Talvezo.DotNet.WinUtils.WinForms.WinFormsUtils;

using Excel = Microsoft.Office.Interop.Excel;

namespace AddinMenu.MenuHandlers.Publish
{
    public class EmbedNewItem : HtmlPublishBase
    {
        private DashboardSelector? _dlg;

        public override async Task Do(ICallContext context)
        {
            LogHelper.Info("Dashboards");
            try
            {
                // Analytics are recorded before the selection checks, so the event is counted even
                // when the method returns without opening the dialog.
                SendTrackAnalytics(context, AnalyticsConstants.EMBEDDED_RANGE_CREATE);

                Excel.Application app = context.RunningApp.App.AsExcelApp();
                Excel.Chart ch = app.ActiveChart;
                Excel.Range? sel = null;
                // With an active chart the cell selection is not read, so sel stays null and the
                // checks below pass through to opening the dialog.
                if (ch == null)
                    sel = app.Selection;

                if (sel.IsNullOrEmpty() && ch == null)
                    return;

                // A selection of several separate blocks is refused, and the area count is
                // formatted into the message.
                if (sel?.Areas != null && sel.Areas.Count > 1)
                {
                    Ctrl.Alerts.InfoMessage(string.Format(Ctrl.RM.GetString("SelectSingleAreaMessage"), sel.Areas.Count));
                    return;
                }

                // Closing the earlier dialog before creating a new one keeps at most one selector
                // open and referenced in the field.
                WinFormsUtils.SafeCloseAndDispose(_dlg);
                PrepareModalessDialog();

                _dlg = new DashboardSelector { Context = context, ControlObjects = Ctrl, MenuHandler = this};

                _dlg.Show(AddinManager.CurrentContext().ActiveWin32Window());
            }
            catch (Exception ex)
            {
                ex.LogExceptionError("Dashboards");
            }
        }

        public override void End()
        {
            base.End();
            WinFormsUtils.SafeCloseAndDispose(_dlg);
        }

        public override Bitmap? GetBitmap(ICallContext context)
        {
            return null;
        }

        public override string GetLabel(ICallContext context)
        {
            return Ctrl.RM.GetString("AddDashboardButton");
        }

        public override bool IsEnabled(ICallContext context)
        {
            // Blocks on the asynchronous check so the menu can receive a plain boolean.
            return IsValidFileAndNotLoading(context).Result;
        }
    }
}
