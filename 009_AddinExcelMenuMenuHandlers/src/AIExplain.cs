/*
 * Adds an "AI" menu root and a nested "Explain" item to Excel. The root appears only when
 * new-functions mode is on and the "addin_ai_features" flag is set. Explain first takes the part
 * of the selection that lies inside the used range. It stops with an info message when that is
 * null or the sheet is protected. Otherwise it runs a DrillDownAIExplainTask limited to those
 * cells. Errors in the visibility check and in Explain are logged, not thrown.
 */
using System;
using AddinAPI;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models.Widgets;
using AddinMenu.MenuHandlers.Reports;
using System.Threading.Tasks;
using Microsoft.Office.Interop.Excel;
using ExcelExtensions;
using DotNetUtils;
using AddinMenu.MenuHandlers;
using AddinAPI.CommonTasks;

namespace AddinExcelMenu.MenuHandlers
{
    [MenuHandler(Names = new[] { "ai_menu_root" })]
    public class AIRootMenu : ReportBase
    {
        // Clicking the root runs no action of its own.
        public override async Task Do(ICallContext context)
        {
        }

        public override System.Drawing.Bitmap GetBitmap(ICallContext context)
        {
            return global::AddinExcelMenu.Properties.Resources.Genius_24x24;
        }

        public override string GetLabel(ICallContext context)
        {
            return "AI";
        }

        public override bool IsVisible(ICallContext context)
        {
            try
            {
                // Both conditions must hold; if either check throws, the catch logs it and the
                // menu is hidden.
                return Ctrl.WP.IsNewFunctionsMode(context) && Ctrl.UI.AddinManager.HasFeatureFlag("addin_ai_features");
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, "Error in AIRootMenu.IsVisible", null, true);
            }
            return false;
        }

        [MenuHandler(Names = new[] { "ai_explain_menu" })]
        public class AIExplain : MenuHandlerBase
        {
            public override async Task Do(ICallContext context)
            {
                try
                {
                    // A null range means the selection has no cells in the used range, so there is
                    // nothing to explain.
                    Range targetCell = context.RunningApp.App.AsExcelApp().SelectionIntersectWithUsedRange();
                    if(targetCell == null)
                    {
                        ShowInfoOrDefault(null, "NoFunctionsFoundMessage");
                        return;
                    }


                    // This check runs after the empty-selection check, so an empty selection
                    // reports that message even on a protected sheet.
                    if (IsCurrentSheetProtected(context))
                    {
                        ShowInfoOrDefault(null, "OperationDisabledSheetProtected");
                        return;
                    }
                    LogHelper.Info("AI Explain menu clicked");

                    // The task calls this lambda with the widgets it currently has, and it gets
                    // back the widget the user picks in a dialog.
                    var task = new DrillDownAIExplainTask(Ctrl.WP, Ctrl.GraphicHighlight, Ctrl.Functions, Ctrl.AddinTasks, Ctrl.NameRangesManager, currentWidgets =>
                        {
                            return GetWidgetFromDialog(context, currentWidgets, false);
                        })
                    {
                        SelectedCells = targetCell  // Process only functions in the selection
                    };
                    await task.Run(context);
                }
                catch (Exception ex)
                {
                    // Any failure while the task runs is logged here and not rethrown to the menu
                    // framework.
                    ExceptionUtils.LogExceptionError(ex, "Error in AI Explain:", null, true);
                }
            }

            public override string GetLabel(ICallContext context)
            {
                return "Explain";
            }

            public override string GetToolTip(ICallContext context)
            {
                return "Use AI to explain the selected data";
            }

            public override bool IsEnabled(ICallContext context)
            {
                try
                {
                    // The selection is read through dynamic COM access; a missing app or any
                    // exception disables the item.
                    dynamic sel = context.RunningApp?.App.AsExcelApp()?.Selection;
                    return sel != null;
                }
                catch { return false; }
            }

            public override bool IsVisible(ICallContext context)
            {
                return true;
            }

            public override System.Drawing.Bitmap GetBitmap(ICallContext context)
            {
                // The item shows no icon.
                return null;
            }
        }

        

    }
}
