/*
 * Handles the "settings_pp_ribbon" command. It shows a settings dialog for the current document's
 * image-compression publish flag, saves the choice, and reloads schemas and data inside a UI busy
 * operation when the flag has changed. Derived handlers such as PptSettingsConnect override only
 * the analytics, bitmap and label, and inherit Do and IsEnabled.
 */
using AddinAPI;
using AddinInterfaces.Interfaces;
using AddinMenu.MenuHandlers;
using DotNetUtils;
using Talvezo.DotNet.WinUtils;
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace AddinPowerPointMenu.MenuHandlers
{
    [MenuHandler(Names = new string[1] { "settings_pp_ribbon" })]
    public class SettingsPP : MenuHandlerBase
    {
        protected override AnalyticsData Analytics(ICallContext context)
        {
            return new AnalyticsDataExcel(AnalyticsConstants.PP_HELP, context);
        }

        public override async Task Do(ICallContext context)
        {
            LogHelper.Info("Settings -> Begin");
            try
            {
                using (SettingsPPDlg dlg = new SettingsPPDlg())
                {
                    dlg.Context = context;
                    dlg.ControlObjects = Ctrl;
                    dlg.CompressImages = Ctrl.DataStorage.IsPublishCompressImages(context.RunningApp.Document);
                    // Captures the stored value before the dialog opens so that a change can be
                    // detected afterwards; for example, false before and true after triggers the
                    // refresh.
                    bool compressImages = dlg.CompressImages;
                    if (dlg.ShowDialog(AddinManager.CurrentContext().ActiveWin32Window()) != DialogResult.OK)
                    {
                        return;
                    }
                    Ctrl.DataStorage.SetPublishCompressImages(context.RunningApp.Document, dlg.CompressImages);
                    // The refresh runs only when the value actually changed, so saving an
                    // unchanged setting skips the reload.
                    if (compressImages != dlg.CompressImages)
                    {
                        await Ctrl.WP.UiContext.BeginOperation(true, true, context.Cts, Ctrl.RM.GetString("RefreshData")).ConfigureAwait(continueOnCapturedContext: false);
                        // ConfigureAwait(false) may leave the UI thread, so awaiting the
                        // synchronization context returns to it before UI-bound objects are
                        // touched again.
                        await Ctrl.UI.SynchronizationContext;
                        _ = await Ctrl.WP.RefreshSchemasAndData(context, Analytics(context)).ConfigureAwait(continueOnCapturedContext: false);
                        await Ctrl.UI.SynchronizationContext;
                    }
                }
            }
            catch (Exception ex)
            {
                Ctrl.Alerts.ErrorMessage(ExceptionUtils.LogExceptionError(ex, "SettingsPP"));
            }
            finally
            {
                // Runs on every exit path, including the early return after a cancelled dialog and
                // the path after an error alert.
                Ctrl.WP.UiContext.EndOperation();
            }
            LogHelper.Info("Settings -> End");
        }

        public override Bitmap GetBitmap(ICallContext context)
        {
            return null;
        }

        public override string GetLabel(ICallContext context)
        {
            return "Settings...";
        }

        public override bool IsEnabled(ICallContext context)
        {
            return IsValidFileAndNotLoading(context).Result;
        }
    }
}
