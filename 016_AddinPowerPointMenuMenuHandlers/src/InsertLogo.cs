/*
 * Handles the ribbon command that puts a logo placeholder on the active PowerPoint slide. Do
 * checks for a running operation and an active slide, sends analytics, adds a 214-by-214 text box
 * at (20, 20) and tags it as a logo. It then awaits GetLogoFromServer, which refreshes the slide,
 * and deletes the box if that call returns false.
 */
using AddinAPI;
using AddinInterfaces.Interfaces;
using AddinPowerPointMenu.MenuHandlers;
using DotNetUtils;
using Microsoft.Office.Interop.PowerPoint;
using PowerPointExtensions;
using PowerPointExtensions.Common;
using System;
using System.Threading.Tasks;
using Talvezo.DotNet.WinUtils;

namespace AddinPowerPointMenu.MenuHandlers
{
    [MenuHandler(Names = new[] { "insert_logo_pp_ribbon" })]
    public class InsertLogo : TagItemBase
    {
        protected override AnalyticsData Analytics(ICallContext context)
        {
            return new AnalyticsDataExcel(AnalyticsConstants.PP_INSERT_LOGO, context);
        }

        public override async Task Do(ICallContext context)
        {
            LogHelper.Info("InsertLogo -> Begin");

            // Leaves at once while another operation runs, before the try whose finally block
            // calls EndOperation.
            if (Ctrl.WP.UiContext.IsRunningOperation)
            {
                return;
            }

            try
            {
                LogHelper.Info($"InsertLogo -> {context.File.FilePath}");

                // ActiveSlide is read through the COM application object and can be null, for
                // example when no presentation window shows a slide.
                var slide = ((_Application)context.RunningApp.App).ActiveSlide();

                if (slide == null)
                {
                    Ctrl.Alerts.InfoMessage(Ctrl.RM.GetString("NoActiveSlide"));
                    return;
                }

                // Analytics are sent only after a slide is found, so runs that stop at the
                // no-slide message are not tracked.
                Ctrl.API.SendTrackAnalytics(Analytics(context), context.Cts.Token);

                var selected = slide.CreateTextBox(20, 20, 214, 214);

                // The tag is set before the refresh, so the shape is already marked when
                // RefreshObject works on the slide.
                selected.Tags.SetIsLogo();

                LogHelper.Info($"Shape -> {selected.Type}");

                // This inner catch only logs refresh failures and shows no alert, and the box
                // stays on the slide; any other failure reaches the outer catch, which shows an
                // error message.
                try
                {
                    if (!await GetLogoFromServer(context, slide, selected))
                    {
                        selected.TryDelete();
                    }
                }
                catch (System.Exception version_request_failed)
                {
                    ExceptionUtils.LogExceptionError(version_request_failed, "GetLogoFromServer failed.");
                }
            }
            catch (Exception ex)
            {
                Ctrl.Alerts.ErrorMessage(ExceptionUtils.LogExceptionError(ex, "InsertLogo"));
            }
            finally
            {
                // This also runs after the no-slide return, so the operation state is ended on
                // every path inside the try.
                Ctrl.WP.UiContext.EndOperation();
            }

            LogHelper.Info("InsertLogo -> End");
        }

        protected override bool AsPicture => false;


        async Task<bool> GetLogoFromServer(ICallContext context, Slide slide, object selected)
        {
            // Each await resumes on the UI synchronization context, so the refresh and the code
            // after it run on the UI thread that owns the PowerPoint objects.
            await Ctrl.UI.SynchronizationContext;

            await Ctrl.WP.RefreshObject(context, slide);

            await Ctrl.UI.SynchronizationContext;
            return true;
        }

        public override System.Drawing.Bitmap GetBitmap(ICallContext context)
        {
            return null;
        }

        public override string GetLabel(ICallContext context)
        {
            return "Insert Logo";
        }

        public override bool IsEnabled(ICallContext context)
        {
            // Blocking on Result is needed because this must return a plain bool, not a task.
            return IsValidFileAndNotLoading(context).Result;
        }
    }
}
