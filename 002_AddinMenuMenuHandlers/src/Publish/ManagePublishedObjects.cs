/*
 * Opens a modeless dialog that lists the published items, and refreshes the publish-item
 * highlights once that dialog closes. Do sends the analytics event and stops with a warning if a
 * named range disables the action. It then closes any earlier dialog and shows a new one bound to
 * the call context. The Closed handler is kept in a field so the close step can unsubscribe it,
 * and End closes and disposes any dialog still open. Exceptions inside Do are only logged.
 */
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinManagers;
using AddinUI;
using DotNetUtils;
using Talvezo.DotNet.WinUtils.WinForms;
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using WinFormsUtils = Talvezo.DotNet.WinUtils.WinForms.WinFormsUtils;

namespace AddinMenu.MenuHandlers.Publish
{
    public class ManagePublishedObjects : HtmlPublishBase
    {
        private EventHandler _dlgClosedHandler;
        private ManageObjects _dlg;
        public override async Task Do(ICallContext context)
        {
            LogHelper.Info("ManagePublishedObjects");

            try
            {
                var analytics = Analytics(context);
                Ctrl.API.SendTrackAnalytics(analytics, context.Cts.Token);

                if (!IsEnabledByNamedRange(context))
                {
                    Ctrl.Alerts.WarnMessage(Ctrl.RM.GetString("SubmitDisabledRange"));
                    return;
                }
                PublishItems publishedObjects = GetObjects(context);
               
                // Only one dialog exists at a time: the one from an earlier call is closed and
                // disposed before the field is replaced.
                WinFormsUtils.SafeCloseAndDispose(_dlg);

                PrepareModalessDialog();
                // The lambda captures this call's context, so the refresh after closing runs
                // against the context that opened the dialog.
                _dlgClosedHandler = async (sender, args) =>
                {
                    await OnDialogClosedWithContext(sender, args, context);
                };

                _dlg = new ManageObjects
                {
                    Context = context,
                    PublishedItems = publishedObjects,
                    ControlObjects = Ctrl
                };
                 _dlg.Show(AddinManager.CurrentContext().ActiveWin32Window());
                _dlg.Closed += _dlgClosedHandler;
            }
            catch (Exception e)
            {
                ExceptionUtils.LogExceptionError(e, "ManagePublishedObjects");
            }
        }

        private async Task OnDialogClosedWithContext(object sender, EventArgs e, ICallContext context)
        {
            await Ctrl.HighlightObjectsManager.RefreshHighlights(context, typeof(HighlightPublishItemModel));
            // The handler is detached after the refresh through the stored delegate, because a
            // newly created lambda would not match the one subscribed.
            _dlg.Closed -= _dlgClosedHandler;
        }

        public override void End()
        {
            base.End();
            WinFormsUtils.SafeCloseAndDispose(_dlg);

        }

        public override Bitmap GetBitmap(ICallContext context)
        {
            return null;
        }
        public override string GetLabel(ICallContext context)
        {
            return Ctrl.RM.GetString("ManagePublishedItemsButton");
        }

        protected override AnalyticsData Analytics(ICallContext context)
        {
            return new AnalyticsDataExcel(AnalyticsConstants.OPEN_PUBLISH_MANAGEMENT, context);
        }
    }
}
