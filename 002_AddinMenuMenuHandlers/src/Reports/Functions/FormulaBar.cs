using AddinAPI;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Functions;
using AddinInterfaces.Models.Widgets;
using AddinUI;
using DotNetUtils;
using ExcelExtensions;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Excel = Microsoft.Office.Interop.Excel;

namespace AddinMenu.MenuHandlers.Reports.Functions
{
    [MenuHandler(Names = new[] { "formula_bar_select_parameter" })]
    public class FormulaBar : FunctionBase
    {
        // Labelkeys for the "Parameters" button.
        private const string ParametersButtonStringKey = "ParametersButton";
        private const string ParametersButtonConnectStringKey = "ParametersButtonConnect";

        // Alert labelkeys for the three "no picker would open" outcomes.
        internal const string ParametersFunctionNotFoundKey = "ParametersFunctionNotFound";
        internal const string ParametersMalformedFunctionKey = "ParametersMalformedFunction";
        internal const string ParametersNoFunctionSelectedKey = "ParametersNoFunctionSelected";

        // The commit key sequences replayed on the Excel window after a parameter was pasted.
        // ENTER commits the cell edit; CTRL+ENTER commits it and keeps the selection in place.
        internal const string CommitKeys = "{ENTER}";
        internal const string CommitInPlaceKeys = "^{ENTER}";

        public override async Task Do(ICallContext context)
        {
            // Returning early while the add-in is busy keeps a second picker from opening on top
            // of a running operation.
            if (IsRunningOrLoading(context))
            {
                return;
            }

            Excel.Application app = null;
            bool selectedFormulaInDialog = false;
            bool commitInPlace = false; // false: keep-typing commit; true: in-place commit

            try
            {
                //Get the currently selected cells
                app = context.RunningApp.App.AsExcelApp();
                Microsoft.Office.Interop.Excel.Range selection = app.SelectionIntersectWithUsedRange();

                if (selection.IsNullOrEmpty())
                {
                    return;
                }

                //Get the widget being output to our selected cells
                DrillWidgetsInfo loadedWidget = Ctrl.AddinTasks.GetCurrentWidgets(
                    context.FilePath, selection);
                List<WidgetWrap> widgets = loadedWidget.WidgetsWrap;

                if (widgets.IsNullOrEmpty())
                {
                    // No widget won: distinguish the three outcomes (missing function, malformed
                    // formula, or no function formula at all) and tell the user which one it is.
                    string reasonKey = FormulaBar.ClassifyNoWidget(
                        !loadedWidget.MissingFunctionNames.IsNullOrEmpty(),
                        selection.FirstCell().TryGetFormula());
                    LogHelper.Info($"FormulaBar: no widget for selection, reason={reasonKey}.");
                    Ctrl.Alerts.InfoMessage(Ctrl.RM.GetString(reasonKey));
                    return;  //Not continuing
                }

                // This is decided before the dialog opens, while the selection still reflects what
                // the user picked.
                commitInPlace = FormulaBar.IsSelectionSingleCellTarget(app);

                //Create and present our Selection Form
                using (FormulaFieldsSelector wfr = new FormulaFieldsSelector()
                {
                    Widget = widgets[0].Widget, //assume one function per cell
                    ControlObjects = Ctrl,
                    Context = context
                })
                {
                    // The dialog is owned by the active Excel window so it stays modal over it.
                    if (wfr.ShowDialog(AddinManager.CurrentContext().ActiveWin32Window()) == DialogResult.OK)
                    {
                        LogHelper.Info("Try insert " + wfr.SelectedName);
                        // The separator is not hard-coded, since Excel's argument separator
                        // depends on the locale.
                        string separator = ExcelExtensions.ExcelExtensions.GetFunctionsSeparator();
                        string functionSelected =
                            $"{separator}\"[{wfr.SelectedName}]\"{separator}";
                        if (wfr.SelectedValue != null)
                        {
                            functionSelected += wfr.SelectedValue.ToString();
                        }

                        // The parameter goes through the clipboard and a paste, which overwrites
                        // whatever the user had copied before.
                        Clipboard.SetText(functionSelected);
                        // END then LEFT puts the caret just before the formula's closing
                        // parenthesis, so the pasted text becomes the last argument.
                        if (wfr.AddAsLastParameter)
                        {
                            app.SendKeys("{END}", true);
                            app.SendKeys("{LEFT}", true);
                        }

                        app.SendKeys("^{v}", true);
                        selectedFormulaInDialog = true;
                    }
                }
            }
            catch (Exception ex)
            {
                Ctrl.Alerts.ErrorMessage(ex.Message);
            }
            finally
            {
                // The commit keys are sent only after a paste happened, so a cancelled dialog or
                // an early return leaves the cell edit untouched.
                if (selectedFormulaInDialog)
                {
                    try
                    {
                        if (app != null)
                        {
                            // Commit failures are logged as warnings rather than alerted, because
                            // the parameter has already been pasted into the formula.
                            app.SendKeys(FormulaBar.GetCommitKeys(commitInPlace), true);
                        }
                    }
                    catch (Exception ex)
                    {
                        ExceptionUtils.LogExceptionWarn(ex, nameof(FormulaBar));
                    }
                }
            }
        }

        // Classifies the selection when no widget was found, so the alert shown to the user
        // explains why no parameter picker would open.
        internal static string ClassifyNoWidget(bool hasMissingFunctions, string formula)
        {
            // Missing function names take priority over the formula check, so an unknown function
            // is reported even when the formula otherwise looks valid.
            if (hasMissingFunctions)
            {
                return FormulaBar.ParametersFunctionNotFoundKey;
            }
            if (MetricFunctions.IsDrFormula(formula))
            {
                return FormulaBar.ParametersMalformedFunctionKey;
            }

            return FormulaBar.ParametersNoFunctionSelectedKey;
        }

        // Maps the commit decision (see IsSelectionSingleCellTarget) to the key sequence the finally
        // block replays.
        internal static string GetCommitKeys(bool commitInPlace)
        {
            return commitInPlace ? FormulaBar.CommitInPlaceKeys : FormulaBar.CommitKeys;
        }

        // True when `selection` is exactly one cell: a single-cell Excel range, or a merged
        // single cell. A multi-area selection, a multi-cell range, or a range that is not exactly
        // one merged area returns false.
        internal static bool IsSingleCellTarget(Excel.Range selection)
        {
            if (selection == null)
            {
                return false;
            }

            // CountLarge is used so very large selections do not overflow the Int32 Count; Convert
            // handles the boxed value Interop returns.
            long selectionCells = Convert.ToInt64(selection.CountLarge);
            if (selectionCells == 1)
            {
                return true;
            }

            // MergeCells is only read for a single-area selection; for multiple areas the value is
            // left null so the check below falls through to false.
            bool? mergeCellsValue = selection.Areas.Count == 1 ? selection.MergeCells as bool? : null;
            if (mergeCellsValue == true)
            {
                // Compare against the merge area of the top-left cell: a selection of 6 cells that
                // is one 2x3 merged block matches its merge area count of 6, while a merged block
                // plus extra cells does not.
                return Convert.ToInt64(((Excel.Range)selection[1, 1]).MergeArea.CountLarge) == selectionCells;
            }

            return false;
        }

        // True only when the user's selection is a single-cell target. Any other selection,
        // or one the app fails to expose, stays on the keep-typing commit.
        private static bool IsSelectionSingleCellTarget(Excel.Application app)
        {
            try
            {
                // A non-range selection, such as a chart, becomes null and returns false.
                return IsSingleCellTarget(app.Selection as Excel.Range);
            }
            catch (Exception ex)
            {
                // Defaulting to the keep-typing commit.
                ExceptionUtils.LogExceptionWarn(ex);
                return false;
            }
        }

        protected override bool IsInEditMode(ICallContext context)
        {
            return false;
        }

        //Don't have a bitmap, just use the default

        public override Bitmap GetBitmap(ICallContext context)
        {
            return null;
        }

        public override string GetLabel(ICallContext context)
        {
            return Ctrl.RM.GetString(
                IsVisibleByRole() ? FormulaBar.ParametersButtonStringKey : FormulaBar.ParametersButtonConnectStringKey);
        }
    }
}
