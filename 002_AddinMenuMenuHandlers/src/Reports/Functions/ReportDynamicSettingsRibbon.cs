/*
 * Reuses the BudgetDynamicSettingsRibbon flow for reports. It supplies the kind name "report", the
 * action that opens the report builder's dynamic settings, and the reports manager calls that read
 * a workbook's settings and write them back.
 */
using AddinAPI;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models.Reports;
using Microsoft.Office.Interop.Excel;
using System.Collections.Generic;

namespace AddinMenu.MenuHandlers.Reports.Functions;

/// <summary>The reports' dynamic settings, edited as BudgetDynamicSettingsRibbon edits the budgets'.</summary>
[MenuHandler(Names = new[] { "report_dynamic_settings_ribbon" })]
public class ReportDynamicSettingsRibbon : BudgetDynamicSettingsRibbon
{
    protected override string Kind => "report";
    protected override string OpenAction => AnalyticsConstants.OPEN_REPORT_BUILDER_DYNAMIC_SETTINGS;
    protected override Dictionary<int, ReportSettingsModel> GetSettings(Workbook workbook) => Ctrl.ReportsManager.GetReportsSettings(workbook);
    protected override void UpdateSettings(Workbook workbook, Dictionary<int, ReportSettingsModel> settings) => Ctrl.ReportsManager.UpdateReportsSettings(workbook, settings);
}
