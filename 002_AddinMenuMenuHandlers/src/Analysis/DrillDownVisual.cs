/*
 * Opens a drill-down visual for the current Excel selection. The same handler answers to each
 * listed menu name. Do checks that nothing is running, clips the selection to the used range, and
 * refuses an empty result or a protected sheet. It then records analytics and awaits a
 * DrillDownVisualTask, reporting its ErrorMessage on failure or any exception's message.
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
    [MenuHandler(Names = new[] { "drill_down_visual", "drill_down_visual_menu", "drill_down_visual_table_menu", "drill_down_visual_page_preview_menu" })]
    public class DrillDownVisual: MenuHandlerBase
    {
        protected override AnalyticsData Analytics(ICallContext context) =>
            new AnalyticsDataExcel(AnalyticsConstants.DRILL_DOWN_GRAPH, context);

        public override async Task Do(ICallContext context)
        {
            // An operation already running or loading makes this call return at once.
            if (IsRunningOrLoading(context)) return;

            try
            {
                var selectedCells = context.RunningApp.App.AsExcelApp().SelectionIntersectWithUsedRange();
                
                // Null here means the selection has no cells inside the used range.
                if (selectedCells == null)
                {
                    ShowError(Ctrl.RM.GetString("NoFunctionsFoundMessage"));
                    return;
                }
                
                // This check follows the selection check, so an empty selection on a protected
                // sheet reports the no-functions message.
                if (IsCurrentSheetProtected(context))
                {
                    ShowError(Ctrl.RM.GetString("OperationDisabledSheetProtected"));
                    return;
                }

                // Each widget request from the task is routed to GetWidgetFromDialog, bound to
                // this call's context.
                var drillDown = new DrillDownVisualTask(Ctrl.WP, Ctrl.GraphicHighlight, Ctrl.Functions, Ctrl.AddinTasks, Ctrl.NameRangesManager, cw => GetWidgetFromDialog(context, cw, false))
                {SelectedCells = selectedCells};

                Ctrl.API.SendTrackAnalytics(Analytics(context), context.Cts.Token);
                // Run returning false signals failure, and ErrorMessage then holds the text to
                // show.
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

        // A blank message is replaced with the no-functions text, so the user never sees an empty
        // alert.
        private void ShowError(string str)
        {
            if(str.IsNullOrWhiteSpace()) str = Ctrl.RM.GetString("NoFunctionsFoundMessage");
            Ctrl.Alerts.InfoMessage(str, false, null, null, null);
        }

        public override Bitmap GetBitmap(ICallContext context) =>
            Resources.DrillDownVisual_32px;

        public override string GetLabel(ICallContext context) =>
            Ctrl.RM.GetString("GraphButton");

        // With no IsVisible override here, visibility comes from MenuHandlerBase.
        public override bool IsEnabled(ICallContext context) =>
            IsValidFileAndNotLoading(context).Result;
    }
}
