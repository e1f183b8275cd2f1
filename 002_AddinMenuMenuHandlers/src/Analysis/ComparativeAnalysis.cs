/*
 * Runs a comparative analysis on the current Excel selection, under any of its menu names. Do
 * stops while another operation runs, takes the selection clipped to the used range, and rejects
 * an empty result or a protected sheet. It then sends analytics and hands the cells to a
 * DrillDownComparativeAnalysisTask. A failed run's message, or any exception, is shown through the
 * controller's alerts.
 */
using AddinAPI;
using AddinAPI.CommonTasks;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models.Widgets;
using AddinMenu.Properties;
using DotNetUtils;
using ExcelExtensions;
using System;
using System.Drawing;
using System.Threading.Tasks;

namespace AddinMenu.MenuHandlers.Analysis
{
    [MenuHandler(Names = new[] { "comparative_analysis", "comparative_analysis_menu", "comparative_analysis_page_preview_menu" })]
    public class ComparativeAnalysis: MenuHandlerBase
    {
        protected override AnalyticsData Analytics(ICallContext context) =>
            new AnalyticsDataExcel(AnalyticsConstants.COMPARATIVE_ANALYSIS, context);

        public override async Task Do(ICallContext context)
        {
            // Does nothing while another operation runs or loads, so repeated clicks start nothing
            // new.
            if (IsRunningOrLoading(context)) return;

            try
            {
                var selectedCells = context.RunningApp.App.AsExcelApp().SelectionIntersectWithUsedRange();
                
                // A null intersection means no used cells are selected, so the user gets the
                // no-functions message.
                if (selectedCells == null)
                {
                    ShowError(Ctrl.RM.GetString("NoFunctionsFoundMessage"));
                    return;
                }
                
                if (IsCurrentSheetProtected(context))
                {
                    ShowError(Ctrl.RM.GetString("OperationDisabledSheetProtected"));
                    return;
                }

                // The callback forwards each widget request to GetWidgetFromDialog with this
                // call's context. SelectedCells is set in the initializer, before Run is awaited.
                var drillDown = new DrillDownComparativeAnalysisTask(Ctrl.WP, Ctrl.GraphicHighlight, Ctrl.Functions, 
                    Ctrl.AddinTasks, Ctrl.NameRangesManager, cw => GetWidgetFromDialog(context, cw, false))
                    {SelectedCells = selectedCells};

                // Analytics go out before the task runs, so they are recorded even when it fails.
                Ctrl.API.SendTrackAnalytics(Analytics(context), context.Cts.Token);
                if (!await drillDown.Run(context))
                {
                    ShowError(drillDown.ErrorMessage);
                }
            }
            catch(Exception ex)
            {
                Ctrl.Alerts.ErrorMessage(ex.Message, false);
            }            
        }

        // A blank message, such as an empty ErrorMessage from a failed task, falls back to the
        // no-functions text.
        private void ShowError(string str)
        {
            if(str.IsNullOrWhiteSpace()) str = Ctrl.RM.GetString("NoFunctionsFoundMessage");
            Ctrl.Alerts.InfoMessage(str, false, null, null, null);
        }

        public override Bitmap GetBitmap(ICallContext context) =>
            Resources.ComparativeAnalysis_32px;

        public override string GetLabel(ICallContext context) =>
            Ctrl.RM.GetString("ComparativeAnalysisButton");

        // The override returns bool, so it waits on the base check's Task result.
        public override bool IsEnabled(ICallContext context) =>
            IsValidFileAndNotLoading(context).Result;

        public override bool IsVisible(ICallContext context) => IsVisibleByRole();
    }
}
