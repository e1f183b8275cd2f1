/*
 * Context-menu command that refreshes insight text for the first shape in the current PowerPoint
 * selection, using RefreshShapeInsightText from RefreshInsightBase. A busy operation, labelled
 * through LoadingSlideText, is begun before the selection is read and is ended in the finally
 * block.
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
    [MenuHandler(Names = new[] { "context_menu_refresh_insights_text" })]
    public class RefreshInsightText_ContextMenu : RefreshInsightBase
    {
        protected override AnalyticsData Analytics(ICallContext context)
        {
            return new AnalyticsDataPowerPoint(AnalyticsConstants.PP_REFRESH_INSIGHTS_TEXT, context);
        }

        public override async Task Do(ICallContext context)
        {
            LogHelper.Info("RefreshInsightText_ContextMenu -> Begin");
            // This return comes before the try, so the running operation is left untouched and
            // EndOperation is not called.
            if (Ctrl.WP.UiContext.IsRunningOperation == true)
                return;
            try
            {
                LogHelper.Info($"RefreshInsightText_ContextMenu -> {context.File.FilePath}");

                await Ctrl.WP.UiContext.BeginOperation(true, true, context.Cts, LoadingSlideText("Insight text"));

                await Ctrl.UI.SynchronizationContext;

                var prApp = (Microsoft.Office.Interop.PowerPoint._Application)context.RunningApp.App;
                var activeSelection = prApp.ActiveSelection();
                // These returns are inside the try, so the finally block still ends the operation
                // begun above.
                if (activeSelection == default(Microsoft.Office.Interop.PowerPoint.Selection) || activeSelection.ShapeRange?.Count == 0)
                    return;

                // ShapeRange indexing in PowerPoint interop starts at 1, so this takes the first
                // selected shape. When several shapes are selected, only this one is refreshed.
                var shape = activeSelection.ShapeRange[1];
                if (shape == null)
                    return;

                await RefreshShapeInsightText(context, shape);
            }
            catch (Exception ex)
            {
                ex.LogExceptionError(nameof(RefreshInsightText_ContextMenu));
            }
            finally
            {
                Ctrl.WP.UiContext.EndOperation();
            }
            LogHelper.Info("RefreshInsightText_ContextMenu -> End");
        }

        public override string GetLabel(ICallContext context)
        {
            return Ctrl.RM.GetString("RefreshInsightText_ContextMenu");
        }
    }
}
