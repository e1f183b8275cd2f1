/*
 * Refreshes the insight title and description text on every slide of the active presentation from
 * a context-menu command. Do refuses to start while another UI operation runs. It then opens a
 * cancellable operation, moves onto the UI synchronization context and hands each slide to
 * RefreshSlideInsightText from RefreshInsightBase. Errors are logged per slide, so one failing
 * slide does not stop the rest, and EndOperation in the finally block closes the operation that
 * BeginOperation opened.
 */
using System;
using System.Threading.Tasks;
using AddinAPI;
using AddinInterfaces.Interfaces;
using DotNetUtils;
using Microsoft.Office.Interop.PowerPoint;
using PowerPointExtensions;
using Talvezo.DotNet.WinUtils;

namespace AddinPowerPointMenu.MenuHandlers
{
    [MenuHandler(Names = new[] { "context_menu_refresh_all_slides_insights_text" })]
    public class RefreshAllSlideInsightText_ContextMenu : RefreshInsightBase
    {
        protected override AnalyticsData Analytics(ICallContext context)
        {
            return new AnalyticsDataPowerPoint(AnalyticsConstants.PP_REFRESH_ALL_SLIDE_INSIGHTS_TEXT, context);
        }

        public override async Task Do(ICallContext context)
        {
            LogHelper.Info($"{nameof(RefreshAllSlideInsightText_ContextMenu)} -> Begin");
            // Another operation is already in progress; return before BeginOperation. The
            // finally block is not entered on this path, so EndOperation is not called.
            if (Ctrl.WP.UiContext.IsRunningOperation)
            {
                return;
            }
            try
            {
                try
                {

                    LogHelper.Info($"{nameof(RefreshAllSlideInsightText_ContextMenu)} -> {context.File.FilePath}");

                    // ConfigureAwait(false) lets the continuation run off the UI thread, which is
                    // why the next line returns to the UI context before the presentation is read.
                    await Ctrl.WP.UiContext.BeginOperation(true, true, context.Cts, Ctrl.RM.GetString("RefreshData")).ConfigureAwait(false);

                    await Ctrl.UI.SynchronizationContext;

                    var pres = context.RunningApp.Document.AsPresentation();
                    foreach (Slide slide in pres.Slides)
                    {
                        try
                        {
                            // The continuation resumes on the UI thread, so later slides in the
                            // loop run on it.
                            await this.RefreshSlideInsightText(context, slide);
                        }
                        catch (Exception innerEx)
                        {
                            // Logged and swallowed so the loop continues with the next slide.
                            innerEx.LogExceptionError("Enumerate slides");
                        }
                    }
                    await Ctrl.UI.SynchronizationContext;
                }
                catch (Exception ex)
                {
                    ex.LogExceptionError(nameof(RefreshAllSlideInsightText_ContextMenu));
                }
            }
            finally
            {
                // Runs whether the body completed or threw, including when BeginOperation itself
                // failed.
                Ctrl.WP.UiContext.EndOperation();
            }
            LogHelper.Info($"{nameof(RefreshAllSlideInsightText_ContextMenu)} -> End");
        }

        public override string GetLabel(ICallContext context)
        {
            return Ctrl.RM.GetString("RefreshAllSlideInsightText_ContextMenu");
        }

    }
}
