/*
 * Finds budget reports placed in an Excel workbook through workbook names ending in dr_budget_
 * followed by digits, and hands them to the repair framework as detached ClonedBudget objects.
 * GetDetachedObjects scans either every worksheet or one named sheet, calling GetLocalSheetReports
 * for each. GetLocalSheetReports parses the budget id from each name and looks up its title
 * through the budget metadata handler. Repairing a detached budget removes it through the base
 * class, and cloning posts a request through the budgets API.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TalveZo.DotNet.Infra.Abstracts;
using Talvezo.DotNet.Infra.Abstracts;
using Talvezo.DotNet.Models.ReportBuilder;
using DotNetUtils;
using TelteBex.Reports;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Interfaces.Repair;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Budgets;
using AddinInterfaces.Models.Reports;
using ExcelExtensions;

namespace TelteBex.Budgets
{
    public class BudgetRepairHandler : ReportRepairHandler
    {
        private readonly IBudgetsApi _budgetsApi;
        /// <summary>
        /// Reads and writes budget metadata kept in the workbook; it may be null, in which case the
        /// metadata overrides below return null or do nothing.
        /// </summary>
        private readonly IBudgetMetadataHandler<Microsoft.Office.Interop.Excel.Workbook, Microsoft.Office.Interop.Excel.Worksheet>
            _budgetsMetadataHandler;
        private readonly IBudgetNameRangesProvider _budgetNameRangesProvider;

        /// <summary>
        /// Only the control objects reach the base constructor, with null for its other three
        /// arguments; the budget-specific services are kept in this class's fields instead.
        /// </summary>
        public BudgetRepairHandler(ControlObjects ctrl,
            IBudgetNameRangesProvider budgetNameRangesProvider,
            IBudgetsApi budgetsApi,
            IBudgetMetadataHandler<Microsoft.Office.Interop.Excel.Workbook, Microsoft.Office.Interop.Excel.Worksheet>
                budgetsMetadataHandler) : base(ctrl, null, null, null)
        {
            _budgetNameRangesProvider = budgetNameRangesProvider;
            _budgetsApi = budgetsApi;
            _budgetsMetadataHandler = budgetsMetadataHandler;
        }

        protected override async Task<(ReportCloneResponse, MultiParamResultHttp)> CloneReportInternal(
            ICallContext context,
            ClonedReport clonedReport,
            AnalyticsData analytics = null)
        {
            // Without an API client no request is sent and both parts of the tuple come back null.
            if (_budgetsApi == null) return (null, null);

            return await _budgetsApi.CloneBudget(
                context,
                new ReportCloneRequest { ClonedReportName = $"{clonedReport.Name} ({clonedReport.WorksheetName})" },
                clonedReport.Id,
                analytics);
        }

        public override async Task<bool> Repair(ICallContext context, IDetachedObject obj)
        {
            // Repairing a budget is the same operation as removing it through the base Remove.
            return await this.Remove(context, obj);
        }

        public override List<IDetachedObject> GetDetachedObjects(ICallContext context, string worksheet = null)
        {
            LogHelper.Info($"{GetType().Name} --> GetDetachedObjects entered");
            var clonedReports = new List<ClonedBudget>();
            try
            {
                var workbook = context.RunningApp.Document.AsWorkbook();
                // A null worksheet means scan every sheet in the workbook; otherwise only the
                // sheet with that name is read.
                if (worksheet == null)
                {
                    foreach (Microsoft.Office.Interop.Excel._Worksheet sheet in workbook.Worksheets)
                    {
                        var sheetDynamicRanges = GetLocalSheetReports(context, workbook, sheet);
                        // The cast holds because GetLocalSheetReports in this class only ever
                        // creates ClonedBudget instances.
                        clonedReports.AddRange(sheetDynamicRanges.Cast<ClonedBudget>());
                    }
                }
                else
                {
                    LogHelper.Info($"GetLocalSheetDynamicRanges for {worksheet}");
                    var sheet = workbook.GetSheet(worksheet);
                    var sheetReports = GetLocalSheetReports(context, workbook , sheet);
                    clonedReports.AddRange(sheetReports.Cast<ClonedBudget>());
                }
            }
            catch (Exception ex)
            {
                // A failure ends the scan but is only logged, so callers get whatever budgets were
                // collected before it, possibly an empty list.
                ex.LogExceptionError($"{GetType().Name} --> GetDetachedObjects failure");
            }

            return clonedReports.Select(clonedReport => (IDetachedObject) clonedReport).ToList();
        }

        public override string AnalyticsStr => "budget_builder";

        public override Type GetDetachObjectType()
        {
            return typeof(AddinInterfaces.Models.Budgets.ClonedBudget);
        }

        protected override IEnumerable<AddinInterfaces.Models.Reports.ClonedReport> GetLocalSheetReports(
            ICallContext context,
            Microsoft.Office.Interop.Excel.Workbook workbook,
            Microsoft.Office.Interop.Excel._Worksheet sheet)
        {
            var clonedReports = new List<AddinInterfaces.Models.Budgets.ClonedBudget>();

            // The captured digits at the end of the name are the budget id.
            var regexReport = "dr_budget_(\\d+)$";
            foreach (Microsoft.Office.Interop.Excel.Name name in
                _ctrl.NameRangesManager.GetWorksheetNamesByRegex(workbook, sheet, regexReport))
            {
                // Each name is parsed in its own try block, so one bad name is logged and skipped
                // while the rest are still returned.
                try
                {
                    var rangeName = name.Name;
                    if (rangeName.IsNullOrWhiteSpace())
                        continue;
                    LogHelper.Info($"GetDetachedObjects found {rangeName} {sheet.Name}");

                    // The id is whatever follows the first dr_budget_, e.g. "dr_budget_42" gives
                    // index 0 and id 42; a non-numeric or too large tail makes Convert.ToInt32
                    // throw, which the catch below logs.
                    var index = rangeName.IndexOf("dr_budget_", StringComparison.Ordinal);
                    var reportId = Convert.ToInt32(rangeName.Substring(index + "dr_budget_".Length));
                    // Metadata is read from the running document's workbook rather than from the
                    // workbook argument.
                    var reportMetadata = GetReportMetadata(context.RunningApp.Document.AsWorkbook(), reportId);

                    var clonedReport = new AddinInterfaces.Models.Budgets.ClonedBudget()
                    {
                        Id = reportId,
                        WorksheetName = sheet.Name,
                        Range = name.SafeGetRange(),
                        Name = reportMetadata?.Name ?? "Unknown"
                    };
                    clonedReports.Add(clonedReport);
                }
                catch (Exception ex)
                {
                    ex.LogExceptionError($"{GetType().Name} --> GetDetachedObjects name parsing failure");
                }
            }

            return clonedReports;
        }

        protected override ReportMetadata GetReportMetadataFromStorage(Microsoft.Office.Interop.Excel.Workbook workbook, int reportId)
        {
            return _budgetsMetadataHandler?.GetBudgetMetadataFromStorage(workbook, reportId);
        }
        
        protected override void UpdateReportMetadataInStorage(Microsoft.Office.Interop.Excel.Workbook workbook, ReportMetadata newMetadata)
        {
            _budgetsMetadataHandler?.UpdateBudgetMetadataInStorage(workbook, newMetadata);
        }

        /// <summary>
        /// Uses the same storage call as GetReportMetadataFromStorage, so both overrides return the
        /// same metadata.
        /// </summary>
        protected override ReportMetadata GetReportMetadata(Microsoft.Office.Interop.Excel.Workbook workbook, int reportId)
        {
            return _budgetsMetadataHandler?.GetBudgetMetadataFromStorage(workbook, reportId);
        }

        /// <summary>
        /// The provider decides from the name alone whether a workbook name belongs to the given
        /// budget id.
        /// </summary>
        protected override bool IsReportNameRange(string name, int reportId)
        {
            return _budgetNameRangesProvider.IsBudgetNameRange(name, reportId);
        }
    }
}
