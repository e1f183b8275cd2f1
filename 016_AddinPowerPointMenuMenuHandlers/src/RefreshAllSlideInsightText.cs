/*
 * Menu command that refreshes schemas and data once for the open presentation, then refreshes
 * insight text on each slide in turn through RefreshSlideInsightText from RefreshInsightBase. The
 * whole run is wrapped in a busy operation on Ctrl.WP.UiContext, which is begun before the refresh
 * and ended in the finally block.
 */
using AddinAPI;
using AddinInterfaces.Interfaces;
using DotNetUtils;
using Talvezo.DotNet.WinUtils;
using PowerPointExtensions;
using System;
using System.Threading.Tasks;

namespace AddinPowerPointMenu.MenuHandlers
{
    [MenuHandler(Names = new[] { "pp_refresh_all_slides_insights_text" })]
    public class RefreshAllSlideInsightText : RefreshInsightBase
    {
        protected override AnalyticsData Analytics(ICallContext context)
        {
            return new AnalyticsDataPowerPoint(AnalyticsConstants.PP_REFRESH_ALL_SLIDE_INSIGHTS_TEXT, context);
        }

        public override async Task Do(ICallContext context)
        {
            LogHelper.Info($"RefreshAllSlideInsightText -> Begin");

            // This check sits outside the try, so when another operation is running the handler
            // returns without calling EndOperation on it.
            if (Ctrl.WP.UiContext.IsRunningOperation)
                return;

            try
            {

                LogHelper.Info($"RefreshAllSlideInsightText -> {context.File.FilePath}");

                await Ctrl.WP.UiContext.BeginOperation(true, true, context.Cts, Ctrl.RM.GetString("RefreshData")).ConfigureAwait(false);

                // Ctrl.UI.SynchronizationContext is awaited after each ConfigureAwait(false) step,
                // because that step may resume off the captured context and the PowerPoint object
                // calls that follow come after it.
                await Ctrl.UI.SynchronizationContext;

                // Schemas and data are refreshed once, before the slide loop, not once per slide.
                await Ctrl.WP.RefreshSchemasAndData(context, Analytics(context)).ConfigureAwait(false);

                await Ctrl.UI.SynchronizationContext;

                var presentation = context.RunningApp.Document.AsPresentation();
                foreach (Microsoft.Office.Interop.PowerPoint.Slide slide in presentation.Slides)
                {
                    // A failure on one slide is logged, and the loop moves on to the next slide.
                    try
                    {
                        await RefreshSlideInsightText(context, slide);
                    }
                    catch (Exception ex)
                    {
                        ex.LogExceptionError("Enumerate slides");
                    }
                }

                await Ctrl.UI.SynchronizationContext;
            }
            catch (Exception ex)
            {
                ex.LogExceptionError(nameof(RefreshAllSlideInsightText));
            }
            finally
            {
                // Runs on every exit from the block above, after the busy check has passed.
                Ctrl.WP.UiContext.EndOperation();
            }
            // This line runs after a success or a logged failure, but not when the busy check
            // returned early.
            LogHelper.Info($"RefreshAllSlideInsightText -> End");
        }

        public override string GetLabel(ICallContext context)
        {
            return Ctrl.RM.GetString("RefreshAllSlideInsightText");
        }

    }
}
