/*
 * Context-menu command that refreshes insight text on the active slide only, through
 * RefreshSlideInsightText from RefreshInsightBase. It checks for a running operation and for an
 * active slide before starting its own busy operation. The operationStarted flag tells the finally
 * block whether there is an operation to end.
 */
using AddinAPI;
using AddinInterfaces.Interfaces;
using DotNetUtils;
using Talvezo.DotNet.WinUtils;
using PowerPoint = Microsoft.Office.Interop.PowerPoint;
using PowerPointExtensions;
using System;
using System.Threading.Tasks;

namespace AddinPowerPointMenu.MenuHandlers
{
    [MenuHandler(Names = new[] { "context_menu_refresh_slide_insights_text" })]
    public class RefreshSlideInsightText_ContextMenu : RefreshInsightBase
    {
        protected override AnalyticsData Analytics(ICallContext context)
        {
            return new AnalyticsDataPowerPoint(AnalyticsConstants.PP_REFRESH_SLIDE_INSIGHTS_TEXT, context);
        }

        public override async Task Do(ICallContext context)
        {
            LogHelper.Info("RefreshSlideInsightText_ContextMenu -> Begin");
            // Set only after BeginOperation completes; if BeginOperation throws, the flag stays
            // false and EndOperation is not called.
            bool operationStarted = false;

            try
            {
                // Leave if another operation is running; the finally block below leaves that
                // operation running.
                if (Ctrl.WP.UiContext.IsRunningOperation == true)
                    return;
                var prApp = (PowerPoint._Application)context.RunningApp.App;
                PowerPoint.Slide slide = prApp.ActiveSlide();
                // When there is no active slide, the user is told through an info alert and no
                // operation is begun, so nothing needs ending.
                if (slide == null)
                {
                    Ctrl.Alerts.InfoMessage(Ctrl.RM.GetString("NoActiveSlide"));
                    return;
                }

                LogHelper.Info($"RefreshSlideInsightText_ContextMenu -> {context.File.FilePath}");

                // The slide's name feeds the loading text, so the busy indicator names the slide
                // being refreshed.
                await Ctrl.WP.UiContext.BeginOperation(true, true, context.Cts, LoadingSlideText(slide.Name));
                operationStarted = true;

                await Ctrl.UI.SynchronizationContext;

                await RefreshSlideInsightText(context, slide);

                await Ctrl.UI.SynchronizationContext;
            }
            catch (Exception ex)
            {
                // Failures are logged and not rethrown, so the End log line below still runs.
                ex.LogExceptionError(nameof(RefreshSlideInsightText_ContextMenu));
            }
            finally
            {
                // Also reached by the early returns; only an operation begun here is ended.
                if (operationStarted)
                    Ctrl.WP.UiContext.EndOperation();
            }
            LogHelper.Info("RefreshSlideInsightText_ContextMenu -> End");
        }

        public override string GetLabel(ICallContext context)
        {
            return Ctrl.RM.GetString("RefreshSlideInsightText_ContextMenu");
        }
    }
}
