/*
 * Times a whole refresh and holds one aggregate per refreshed entity kind: ex-tables, dynamic
 * ranges, functions, reports, budgets and calculation mode switches. Its Start, Stop and Cancel
 * affect only its own clock and ReportStartDate; the child aggregates are started and stopped on
 * their own.
 */
using System;
using AddinInterfaces.Interfaces;
using DotNetUtils;

namespace AddinInterfaces.Models.Performance
{
    public class RefreshPerformanceSummary : IPerformanceSummary
    {
        private DateTime _startTime = DateTime.MinValue;
        public string ReportStartDate { get; set; }
        public double? TotalTime { get; set; }
        public ExTableRefreshSummaryAggregate ExTablesRefreshSummary { get; set; } = new ExTableRefreshSummaryAggregate();
        public DynamicRangePerformanceSummaryAggregate DynamicRangesRefreshSummary { get; set; } = new DynamicRangePerformanceSummaryAggregate();
        public FunctionPerformanceSummaryAggregate FunctionRefreshSummary { get; set; } = new FunctionPerformanceSummaryAggregate();
        public ReportPerformanceSummaryAggregate ReportsRefreshSummary { get; set; } = new ReportPerformanceSummaryAggregate();
        public BudgetPerformanceSummaryAggregate BudgetsRefreshSummary { get; set; } = new BudgetPerformanceSummaryAggregate();
        public CalculationModeSwitchesPerformanceSummary CalculationModeSwitches { get; set; } = new CalculationModeSwitchesPerformanceSummary();

        public void Stop()
        {
            // Start must run first, since the elapsed time is counted from _startTime.
            TotalTime = NumberUtils.Round(DateUtils.GetTotalTimeUtc(_startTime).TotalSeconds, 2);
        }

        public void Cancel()
        {
            _startTime = DateTime.MinValue;
        }

        public void Start()
        {
            _startTime = System.DateTime.UtcNow;
            // Formatted from the same instant at which the clock starts.
            ReportStartDate = DateUtils.ToStandardDateTime(_startTime);
        }
    }
}
