/*
 * Drives the budget-builder ribbon button. The button is hidden unless budgets are available and
 * is disabled, with a matching tooltip, when the split-file helper reports restrictions.
 * DoElectron collects the workbook's stored budget ids, the budget period and the filter state. If
 * filters would become locked, it asks the user first. It then sends a ManageBudgetsModel to the
 * external app and dispatches on the returned command to add or remove a budget. Highlights of
 * report objects are refreshed on every exit path.
 */
using AddinAPI;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Electron;
using AddinInterfaces.Models.Reports;
using AddinManagers.Helpers;
using AddinMenu.Properties;
using DotNetUtils;
using Talvezo.DotNet.Utils.Json;
using ExcelExtensions;
using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace AddinMenu.MenuHandlers.Reports.Functions;

[MenuHandler(Names = new[] { "budget_builder_ribbon", "budget_split_button" })]
public class BudgetBuilder : ReportBuilder
{
    public override bool IsEnabled(ICallContext context)
    {
        // Restricted split files disable the button regardless of the base rules; GetToolTip tests
        // the same condition so the tooltip explains why.
        if (SplitFileHelper.IsSplitFileWithRestrictions(context, this.Ctrl))
        {
            return false;
        }

        return base.IsEnabled(context);
    }

    public override string GetToolTip(ICallContext context)
    {
        if (SplitFileHelper.IsSplitFileWithRestrictions(context, this.Ctrl))
        {
            return SplitFileHelper.GetSplitFileTooltip(this.Ctrl);
        }

        return base.GetToolTip(context);
    }

    protected override string TempFileName => "excel_budget.xlsx";

    protected override async Task<bool> DoElectron(ICallContext context, DataExplorerModel? model)
    {
        if (model == null)
            return false;

        try
        {
            // Track analytics
            SendTrackAnalytics(context, AnalyticsConstants.BUDGET_BUILDER_OPEN);

            var currentWb = context.RunningApp.Document.AsWorkbook();
            // Ids of budgets already stored in the workbook's metadata; the first one becomes the
            // budget the external app opens.
            List<int> usedBudgets = this.Ctrl.BudgetsManager.MetadataHandler.GetBudgetsMetadataFromStorage(currentWb).AllIds;
            BudgetPeriodModel? budgetPeriod = this.Ctrl.BudgetsManager.GetBudgetPeriod(context);

            var hasBudgets = usedBudgets.Any();

            // Check for existing filters before proceeding with budget builder operations
            var globalFilters = this.Ctrl.DataStorage.LoadGlobalFilters(currentWb)?.FilterStorageValues;
            var tableFilters = this.Ctrl.DataStorage.LoadTableFilters(currentWb)?.FilterStorageValues;
            // Filters count only when either list is both present and non-empty.
            bool hasFilters = (globalFilters != null && globalFilters.Any()) ||
                            (tableFilters != null && tableFilters.Any());

            // The prompt appears only for a workbook that has filters but no budget yet. Answering
            // anything but Yes returns false before the external app is called, though the finally
            // block still runs.
            if (!hasBudgets && hasFilters)
            {
                var result = MessageBox.Show(
                    "Adding a budget builder locks the filters in this file. Filters can only be managed through the budget builder. Would you like to open the budget builder?",
                    this.Ctrl.RM.GetString("TalveZo"),
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question);

                if (result != DialogResult.Yes)
                {
                    return false;
                }
            }

            var tags = JsonUtils.Serialize(context.File?.DocumentVersion?.tags, true, false, false);
            // Example: used ids [7, 12] give BudgetId 7, while an empty list gives -1. Year is -1
            // when no budget period is found, and DocumentId is -1 without a document.
            var budgetsModel = new ManageBudgetsModel(Guid.NewGuid().ToString())
            {
                BudgetId = hasBudgets ? usedBudgets.First() : -1,
                UsedBudgets = usedBudgets,
                DocName = context.File?.Document?.name,
                EnabledExportButtons = true,
                BudgetCycle = budgetPeriod?.BudgetCycle,
                Year = budgetPeriod?.BudgetYear ?? -1,
                DocData = new DocumentData
                {
                    DocumentId = context.File?.Document?.id ?? -1,
                    TagsStr = tags
                }
            };
            ReportExternalInfo? info = await this.Ctrl.ExternalAppAPI.GetElectronBudgetData(budgetsModel, context.Cts.Token);
            // A null reply ends the call with false and leaves the workbook untouched.
            if (info == null)
            {
                return false;
            }

            if (info.Command == "exportBudgetBuilder")
            {
                this.Ctrl.API.SendTrackAnalytics(new AnalyticsDataExcel(AnalyticsConstants.BUDGET_BUILDER_ADD, context), context.Cts.Token);
                // Non-positive ids in the reply are filled from local values. GeneratedReportId
                // falls back to ContextId, and ReportId falls back to the BudgetId that was sent.
                if (info.GeneratedReportId <= 0)
                {
                    info.GeneratedReportId = info.ContextId;
                }

                if (info.ReportId <= 0)
                {
                    info.ReportId = budgetsModel.BudgetId;
                }

                return await this.TryAddReport(context, info);
            }
            else if (info.Command == "removeBudgetBuilder")
            {
                this.Ctrl.API.SendTrackAnalytics(new AnalyticsDataExcel(AnalyticsConstants.BUDGET_BUILDER_REMOVE, context), context.Cts.Token);
                // With no stored budgets the fallback is -1, which TryRemoveReport rejects by
                // returning false.
                if (info.ReportId <= 0)
                {
                    info.ReportId = budgetsModel.BudgetId;
                }

                return await this.TryRemoveReport(context, info);
            }

            // Any other command counts as success with no workbook change.
            return true;
        }
        catch (Exception ex)
        {
            ex.LogExceptionError(GetType().Name + "ReportBuilder");
            return false;
        }
        finally
        {
            // Runs after every return, cancel and caught exception, so highlights always match the
            // current reports.
            await this.Ctrl.HighlightObjectsManager.RefreshHighlights(context, typeof(HighlightReportObject));
        }
    }

    public override Task<bool> TryAddReport(ICallContext context, ReportExternalInfo info)
    {
        // Passes the same kind string that BudgetDynamicSettingsRibbon.Kind returns.
        return TryAddReportInternal(context, info, "budegt");
    }

    protected override async Task AddFilters(ICallContext context, List<FiltersStorageValues> externalFilters, Workbook currentWb)
    {
        // A workbook without stored global filters yields an empty list, so every external filter
        // is then flagged.
        var internalFilters = this.Ctrl.DataStorage.LoadGlobalFilters(currentWb)?.FilterStorageValues ?? new();

        // Each external filter is paired with true when no stored global filter matches it under
        // AreFiltersEquivalent. Table filters are not compared here.
        var filtersAndIsAdd = externalFilters.Select(fe => (fe, isAupdatedFilter: !internalFilters.Any(fi => AreFiltersEquivalent(fi, fe))));
        await AddFiltersInternal(context, filtersAndIsAdd);
    }

    public override Task<bool> TryRemoveReport(ICallContext context, ReportExternalInfo info)
    {
        try
        {
            // Non-positive ids are rejected before the workbook is touched.
            if (info.ReportId <= 0)
            {
                return Task.FromResult(false);
            }

            // The removal is synchronous, so each outcome is wrapped in an already-completed task.
            var workbook = context.RunningApp.Document.AsWorkbook();
            this.Ctrl.BudgetsManager.RemoveBudget(workbook, info.ReportId);
        }
        catch (Exception ex)
        {
            ex.LogExceptionError(GetType().Name + nameof(TryRemoveReport));
            return Task.FromResult(false);
        }

        return Task.FromResult(true);
    }

    public override Bitmap? GetBitmap(ICallContext context) => Resources.BudgetBuilder_48x48;

    public override string GetLabel(ICallContext context) => this.Ctrl.RM.GetString("BudgetBuilderButton");

    public override bool IsVisible(ICallContext context)
    {
        return this.Ctrl.BudgetsManager.IsBudgetAvailable(context);
    }
}
