/*
 * Defines PowerPoint menu handlers, each bound to one or more command names by its MenuHandler
 * attribute, that refresh either the whole presentation or the active slide. Each Do returns early
 * if an operation is already running, starts a busy operation, switches to the UI synchronization
 * context and awaits the refresh through Ctrl.WP. It then switches back to that context and ends
 * the operation in a finally block. The connect variants inherit Do and IsEnabled from their base
 * handler and override only the analytics constant, icon, tooltip or label.
 * RefreshSlideInsightText refreshes the slide's insight text before its objects.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using AddinAPI;
using AddinInterfaces.Interfaces;
using AddinMenu.MenuHandlers;
using AddinPowerPointMenu.Properties;
using DotNetUtils;
using Talvezo.DotNet.WinUtils;
using Microsoft.Office.Interop.PowerPoint;
using PowerPointExtensions;
using static DotNetUtils.ExceptionUtils;

namespace AddinPowerPointMenu.MenuHandlers
{
    /// <summary>
    /// Refreshes schemas and data for the whole open file. Analytics is virtual and is called
    /// inside Do, so a subclass such as RefreshConnect changes the analytics tag without touching
    /// the refresh logic.
    /// </summary>
    [MenuHandler(Names = new[] { "pp_refresh_all_slides" })]
    public class Refresh : PowerPointBaseMenu
    {
        protected override AnalyticsData Analytics(ICallContext context)
        {
            // Use PowerpPoint analytics wrapper
            return new AnalyticsDataPowerPoint(AnalyticsConstants.PP_REFRESH_ALL, context);
        }

        // Re-entry guard: a second click while any operation runs returns at once, before the try
        // whose finally block calls EndOperation.
        public override async Task Do(ICallContext context)
        {
            // Begin is logged even for an ignored click, but End is not, because the early return
            // skips the last line.
            LogHelper.Info("OnButtonRefresh -> Begin");
            if (Ctrl.WP.UiContext.IsRunningOperation)
            {
                return;
            }
            try
            {
                LogHelper.Info("OnButtonRefresh -> " + context.File.FilePath);
                // The busy text is the localized RefreshData string, and the call's own
                // cancellation source is passed along with it.
                await Ctrl.WP.UiContext.BeginOperation(true, true, context.Cts, Ctrl.RM.GetString("RefreshData"));

                // switch to the UI thread so that the awaited methods touch the UI from it
                await Ctrl.UI.SynchronizationContext;

                // ConfigureAwait(false) lets the continuation resume off the UI thread, which is
                // why the next line awaits the UI context again.
                await Ctrl.WP.RefreshSchemasAndData(context, Analytics(context)).ConfigureAwait(false);

                // The finally block and the closing log line then run on the UI thread.
                await Ctrl.UI.SynchronizationContext;
            }
            catch (Exception ex)
            {
                // The error is logged, shown to the user and not rethrown, so Do still completes
                // normally for the caller.
                Ctrl.Alerts.ErrorMessage(ex.LogExceptionError("OnButtonRefresh"));
            }
            finally
            {
                // Runs on every exit path of the try, including a failed BeginOperation, so the busy
                // indicator is always cleared.
                Ctrl.WP.UiContext.EndOperation();
            }

            // This line is reached after a success or a handled error, but not after the early
            // return on a running operation.
            LogHelper.Info("OnButtonRefresh -> End");
        }

        public override Bitmap GetBitmap(ICallContext context)
        {
            return Resources.Refresh_48x48;
        }

        public override string GetLabel(ICallContext context)
        {
            return Ctrl.RM.GetString("RefreshButton");
        }

        public override string GetToolTip(ICallContext context)
        {
            // The tooltip reflects the current loading state each time it is queried.
            return Ctrl.WP.IsFileLoading(context) ? Ctrl.RM.GetString("RefreshTooltipLoading") : Ctrl.RM.GetString("RefreshTooltipIdle");
        }

        public override bool IsEnabled(ICallContext context)
        {
            // The button is disabled whenever the check fails, and the reason is logged as a
            // warning each time.
            ValidationResult res = IsValidFileAndNotLoading(context);
            if (!res.Result)
            {
                LogHelper.Warn("Refresh isn't enabled: " + res.Message);
            }
            return res.Result;
        }
    }

    /// <summary>
    /// Refreshes only the active slide, passing it to RefreshObject instead of refreshing the whole
    /// file.
    /// </summary>
    [MenuHandler(Names = new[] { "pp_refresh_slide" })]
    public class RefreshSlide : PowerPointBaseMenu
    {
        protected override AnalyticsData Analytics(ICallContext context)
        {
            // Use PowerpPoint analytics wrapper
            return new AnalyticsDataPowerPoint(AnalyticsConstants.PP_REFRESH_SLIDE, context);
        }

        public override async Task Do(ICallContext context)
        {
            LogHelper.Info("RefreshSlidePowerPoint -> Begin");
            if (Ctrl.WP.UiContext.IsRunningOperation)
            {
                return;
            }
            try
            {
                // If the running app is not a PowerPoint _Application, the cast throws and the
                // catch below reports the error.
                _Application application = (_Application)context.RunningApp.App;

                Slide slide = application.ActiveSlide();
                // With no active slide, the user gets an info message and Do returns inside the
                // try, so the finally still calls EndOperation even though BeginOperation never
                // ran.
                if (slide == null)
                {
                    Ctrl.Alerts.InfoMessage(Ctrl.RM.GetString("NoActiveSlide"));
                    return;
                }

                LogHelper.Info("RefreshSlidePowerPoint -> " + context.File.FilePath);
                // The busy text is built from the slide's name.
                await Ctrl.WP.UiContext.BeginOperation(true, true, context.Cts, LoadingSlideText(slide.Name));

                // switch to the UI thread so that the awaited methods touch the UI from it
                await Ctrl.UI.SynchronizationContext;

                // The same ConfigureAwait(false) and re-await pattern as in Refresh.Do brings
                // control back to the UI thread before the finally runs.
                await Ctrl.WP.RefreshObject(context, slide, Analytics(context)).ConfigureAwait(false);

                await Ctrl.UI.SynchronizationContext;
            }
            catch (Exception ex)
            {
                Ctrl.Alerts.ErrorMessage(ex.LogExceptionError("RefreshSlidePowerPoint"));
            }
            finally
            {
                Ctrl.WP.UiContext.EndOperation();
            }

            LogHelper.Info("RefreshSlidePowerPoint -> End");
        }

        public override Bitmap GetBitmap(ICallContext context)
        {
            return Resources.Refresh_48x48;
        }

        public override string GetLabel(ICallContext context)
        {
            return Ctrl.RM.GetString("RefreshSlideButton");
        }

        public override string GetToolTip(ICallContext context)
        {
            return Ctrl.WP.IsFileLoading(context) ? Ctrl.RM.GetString("RefreshTooltipLoading") : Ctrl.RM.GetString("RefreshSlideTooltipIdle");
        }

        public override bool IsEnabled(ICallContext context)
        {
            ValidationResult res = IsValidFileAndNotLoading(context);
            if (!res.Result)
            {
                LogHelper.Warn("Refresh isn't enabled: " + res.Message);
            }
            return res.Result;
        }
    }

    /// <summary>
    /// Reuses Refresh.Do and IsEnabled unchanged; only the analytics tag, icon, tooltip and label
    /// differ.
    /// </summary>
    [MenuHandler(Names = new[] { "pp_refresh_all_slides_connect" })]
    public class RefreshConnect : Refresh
    {
        protected override AnalyticsData Analytics(ICallContext context)
        {
            // Use PowerpPoint analytics wrapper
            return new AnalyticsDataPowerPoint(AnalyticsConstants.PP_REFRESH_ALL_CONNECT, context);
        }

        public override Bitmap GetBitmap(ICallContext context)
        {
            return Resources.Refresh_ppt_connect_48x48;
        }

        public override string GetToolTip(ICallContext context)
        {
            // For an invalid file, a connect-specific tooltip is shown; otherwise the loading or
            // idle tooltip comes from Refresh.
            return IsValidFile(context) ? base.GetToolTip(context) : Ctrl.RM.GetString("TooltipForDisabledMenuConnect");
        }

        public override string GetLabel(ICallContext context)
        {
            return Ctrl.RM.GetString("RefreshAllConnectButton");
        }
    }

    /// <summary>
    /// Keeps RefreshSlide's label and Do, and changes only the analytics tag, icon and tooltip.
    /// </summary>
    [MenuHandler(Names = new[] { "pp_refresh_slide_connect" })]
    public class RefreshSlideConnect : RefreshSlide
    {
        protected override AnalyticsData Analytics(ICallContext context)
        {
            // Use PowerpPoint analytics wrapper
            return new AnalyticsDataPowerPoint(AnalyticsConstants.PP_REFRESH_SLIDE_CONNECT, context);
        }

        public override Bitmap GetBitmap(ICallContext context)
        {
            return Resources.Refresh_ppt_connect_48x48;
        }

        public override string GetToolTip(ICallContext context)
        {
            // Same fallback as RefreshConnect: the connect tooltip applies only when the file
            // check fails.
            return IsValidFile(context) ? base.GetToolTip(context) : Ctrl.RM.GetString("TooltipForDisabledMenuConnect");
        }
    }

    /// <summary>
    /// Inherits Do from RefreshSlideInsightText, so the analytics value recorded by RefreshObject
    /// becomes the connect variant.
    /// </summary>
    [MenuHandler(Names = new[] { "pp_refresh_slide_insights_text_connect" })]
    public class RefreshSlideInsightTextConnect : RefreshSlideInsightText
    {
        protected override AnalyticsData Analytics(ICallContext context)
        {
            // Use PowerpPoint analytics wrapper
            return new AnalyticsDataPowerPoint(AnalyticsConstants.PP_REFRESH_SLIDE_INSIGHTS_TEXT_CONNECT, context);
        }

        public override Bitmap GetBitmap(ICallContext context)
        {
            return Resources.Refresh_ppt_connect_48x48;
        }
    }

    /// <summary>
    /// Overrides only the analytics tag and icon; all other behaviour comes from its base handler.
    /// </summary>
    [MenuHandler(Names = new[] { "pp_refresh_all_slides_insights_text_connect" })]
    public class RefreshAllSlideInsightTextConnect : RefreshAllSlideInsightText
    {
        protected override AnalyticsData Analytics(ICallContext context)
        {
            // Use PowerpPoint analytics wrapper
            return new AnalyticsDataPowerPoint(AnalyticsConstants.PP_REFRESH_ALL_SLIDE_INSIGHTS_TEXT_CONNECT, context);
        }

        public override Bitmap GetBitmap(ICallContext context)
        {
            return Resources.Refresh_ppt_connect_48x48;
        }
    }

    /// <summary>
    /// Refreshes the active slide's insight text and then the slide's objects, with the same guard
    /// and busy-operation bracket as RefreshSlide.
    /// </summary>
    [MenuHandler(Names = new[] { "pp_refresh_slide_insights_text" })]
    public class RefreshSlideInsightText : RefreshInsightBase
    {
        public override async Task Do(ICallContext context)
        {
            LogHelper.Info("RefreshSlideInsightText -> Begin");
            if (Ctrl.WP.UiContext.IsRunningOperation)
            {
                return;
            }
            try
            {
                _Application application = (_Application)context.RunningApp.App;

                Slide slide = application.ActiveSlide();
                // A missing slide returns inside the try, so EndOperation still runs in the
                // finally.
                if (slide == null)
                {
                    Ctrl.Alerts.InfoMessage(Ctrl.RM.GetString("NoActiveSlide"));
                    return;
                }

                LogHelper.Info("RefreshSlideInsightText -> " + context.File.FilePath);
                await Ctrl.WP.UiContext.BeginOperation(true, true, context.Cts, LoadingSlideText(slide.Name));

                // switch to the UI thread so that the awaited methods touch the UI from it
                await Ctrl.UI.SynchronizationContext;

                // This await has no ConfigureAwait, so it resumes on the UI context before
                // RefreshObject starts, keeping the order insight text first, then objects.
                await RefreshSlideInsightText(context, slide);
                await Ctrl.WP.RefreshObject(context, slide, Analytics(context)).ConfigureAwait(false);

                await Ctrl.UI.SynchronizationContext;
            }
            catch (Exception ex)
            {
                // Unlike the other handlers, this one only logs the error and shows no alert, so a
                // failure here is silent to the user.
                ex.LogExceptionError("RefreshSlideInsightText");
            }
            finally
            {
                Ctrl.WP.UiContext.EndOperation();
            }

            LogHelper.Info("RefreshSlideInsightText -> End");
        }

        protected override AnalyticsData Analytics(ICallContext context)
        {
            // Called inside Do when RefreshObject runs, so a subclass override changes the tag
            // recorded for this refresh.
            return new AnalyticsDataPowerPoint(AnalyticsConstants.PP_REFRESH_SLIDE_INSIGHTS_TEXT, context);
        }

        public override string GetLabel(ICallContext context)
        {
            return Ctrl.RM.GetString("RefreshSlideInsightText");
        }
    }
}
