/*
 * Opens a modal dialog that edits the dynamic settings of each budget in the active workbook. It
 * writes the edited list back only when the dialog returns OK. The button is disabled with an
 * explanatory tooltip when the split-file helper reports restrictions. Kind, OpenAction,
 * GetSettings and UpdateSettings are virtual, so a subclass can point the same flow at another
 * settings store.
 */
using AddinAPI;
using AddinInterfaces.Interfaces;
using AddinManagers.Helpers;
using DotNetUtils;
using ExcelExtensions;
using AddinInterfaces.Models.Reports;
using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace AddinMenu.MenuHandlers.Reports.Functions;

[MenuHandler(Names = new[] { "budget_dynamic_settings_ribbon" })]
public class BudgetDynamicSettingsRibbon : FunctionBase
{
    public override bool IsEnabled(ICallContext context)
    {
        // Same split-file restriction rule as BudgetBuilder.
        if (SplitFileHelper.IsSplitFileWithRestrictions(context, Ctrl))
        {
            return false;
        }

        return base.IsEnabled(context);
    }

    public override string GetToolTip(ICallContext context)
    {
        if (SplitFileHelper.IsSplitFileWithRestrictions(context, Ctrl))
        {
            return SplitFileHelper.GetSplitFileTooltip(Ctrl);
        }

        return base.GetToolTip(context);
    }

    public override Task Do(ICallContext context)
    {
        try
        {
            // Track analytics
            SendTrackAnalytics(context, OpenAction);

            var currentWb = context.RunningApp.Document.AsWorkbook();
            // The dialog edits a flat list of the current per-budget (or per-report) settings taken from the
            // workbook.
            var currentList = GetSettings(currentWb).Values.ToList();

            using var dlg = new ReportDynamicSettingsDlg
            {
                Context = context,
                ControlObjects = Ctrl,
                ReportsSettings = currentList,
                ReportKind = Kind
            };

            // Cancel or closing the dialog leaves the stored settings unchanged.
            if (dlg.ShowDialog(context.RunningApp.ActiveWin32Window()) == DialogResult.OK)
            {
                // Rebuilds the id-keyed map from the edited list. A duplicate ReportId makes
                // ToDictionary throw, which is caught and logged below, so nothing is written.
                var newList = dlg.ReportsSettings.ToDictionary(rm => rm.ReportId, rm => rm);
                UpdateSettings(currentWb, newList);
            }

        }
        catch (Exception ex)
        {
            ex.LogExceptionError(GetType().Name + ".Do");
        }

        // All work is synchronous, so a completed task is returned.
        return Task.CompletedTask;
    }

    // The kind whose settings the dialog edits; ReportDynamicSettingsRibbon answers the reports'.
    protected virtual string Kind => "budegt";
    protected virtual string OpenAction => AnalyticsConstants.OPEN_BUDGET_BUILDER_DYNAMIC_SETTINGS;
    // Overrides must pair GetSettings and UpdateSettings on the same store, keyed by report or
    // budget id.
    protected virtual Dictionary<int, ReportSettingsModel> GetSettings(Workbook workbook) => Ctrl.BudgetsManager.GetBudgetsSettings(workbook);
    protected virtual void UpdateSettings(Workbook workbook, Dictionary<int, ReportSettingsModel> settings) => Ctrl.BudgetsManager.UpdateBudgetsSettings(workbook, settings);

    // No icon is supplied for this button.
    public override Bitmap? GetBitmap(ICallContext context) => null;

    public override string GetLabel(ICallContext context) => Ctrl.RM.GetString("ReportDynamicSettings");
}
