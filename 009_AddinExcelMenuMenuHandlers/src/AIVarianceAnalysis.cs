/*
 * Runs an AI variance analysis on the part of the current Excel selection that lies inside the
 * sheet's used range. Do checks for an empty intersection and then for a protected sheet, and
 * shows an info message and stops in either case. Otherwise it builds a drill-down analysis task
 * from the controller's services, hands it the selected cells and awaits it. Any exception is
 * logged rather than rethrown. The other overrides give a fixed label and tooltip, keep the item
 * visible and enable it whenever Excel reports a selection.
 */
using AddinAPI;
using AddinAPI.CommonTasks;
using AddinInterfaces.Interfaces;
using AddinMenu.MenuHandlers;
using DotNetUtils;
using ExcelExtensions;
using System.Drawing;
using System.Threading.Tasks;

namespace AddinExcelMenu.MenuHandlers
{
    [MenuHandler(Names = new string[] { "ai_variance_analysis" })]
    public class AIVarianceAnalysis : MenuHandlerBase
    {
        #region MenuHandlerBase Overrides

        public async override Task Do(ICallContext context)
        {
            try
            {
                DotNetUtils.LogHelper.Info("AI Variance Analysis menu clicked");

                var app = context.RunningApp.App.AsExcelApp();
                // The selection is intersected with the used range, so a selection lying wholly in
                // empty cells gives null here.
                var selection = app.SelectionIntersectWithUsedRange();

                if (selection == null)
                {
                    ShowInfoOrDefault(null, nameof(WarningTextConstants.NoFunctionsFoundMessage));
                    return;
                }

                // Protection is checked only after a usable selection is found, so an empty
                // selection on a protected sheet shows the selection message instead.
                if (IsCurrentSheetProtected(context))
                {
                    ShowInfoOrDefault(null, nameof(WarningTextConstants.OperationDisabledSheetProtected));
                    return;
                }

                var analysisTask = new DrillDownAIVarianceAnalysisTask(
                    Ctrl.WP,
                    Ctrl.GraphicHighlight,
                    Ctrl.Functions,
                    Ctrl.AddinTasks,
                    Ctrl.NameRangesManager,
                    (currentWidgets) => GetWidgetFromDialog(context, currentWidgets, false))
                {
                    SelectedCells = selection
                };

                await analysisTask.Run(context);
            }
            catch (System.Exception ex)
            {
                // Failures from setup and from the awaited task both end here, so the click
                // handler logs them instead of propagating them.
                ExceptionUtils.LogExceptionError(ex, "Error in AI Variance Analysis:");
            }
        }

        public override string GetLabel(ICallContext context)
        {
            return "Variance Analysis";
        }

        public override string GetToolTip(ICallContext context)
        {
            return "Use AI for variance analysis the selected data";
        }

        public override bool IsEnabled(ICallContext context)
        {
            try
            {
                // Both the null-conditional on RunningApp and the catch yield false, so any
                // failure while reading the app disables the item.
                var app = context.RunningApp?.App.AsExcelApp();
                return app?.Selection != null;
            }
            catch 
            {
                return false;
            }
        }

        public override bool IsVisible(ICallContext context)
        {
            return true;
        }

        public override Bitmap GetBitmap(ICallContext context)
        {
            return null;
        }
        #endregion
    }
}
