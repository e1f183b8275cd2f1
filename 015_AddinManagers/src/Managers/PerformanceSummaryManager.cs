/*
 * Keeps the latest performance summary for each file, keyed by file path. Starting a refresh or
 * drill-down first creates the file's summary with file and user details if it is missing, then
 * attaches a freshly started record of that kind, replacing the previous one; GetLastSummary reads
 * the result back.
 */
using System;
using System.Collections.Concurrent;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Performance;

namespace AddinManagers.Managers
{
    public class PerformanceSummaryManager : IPerformanceSummaryManager
    {
        private readonly ConcurrentDictionary<string, PerformanceSummary> _refreshSummaryMap = new ConcurrentDictionary<string, PerformanceSummary>();

        public PerformanceSummary GetLastSummary(ICallContext context)
        {
            return GetLastSummary(context.FilePath);
        }

        public PerformanceSummary GetLastSummary(string fileName)
        {
            if (fileName == null)
            {
                // A null path, or a file for which nothing was ever started, returns null rather
                // than throwing.
                return null;
            }

            if (!_refreshSummaryMap.TryGetValue(fileName, out var v))
            {
                return null;
            }

            return v;
        }

        public RefreshPerformanceSummary RefreshStarted(ICallContext context)
        {
            Init(context);

            var refreshPerformanceSummary = new RefreshPerformanceSummary();
            // Replaces any earlier refresh record for the same path, so only the most recent
            // refresh is kept; an existing drill-down record is left alone.
            _refreshSummaryMap[context.FilePath].Refresh = refreshPerformanceSummary;
            refreshPerformanceSummary.Start();

            return refreshPerformanceSummary;
        }

        public DrillDownPerformanceSummary DrillDownStarted(ICallContext context)
        {
            Init(context);

            var drillDownPerformanceSummary = new DrillDownPerformanceSummary();
            _refreshSummaryMap[context.FilePath].DrillDown = drillDownPerformanceSummary;
            drillDownPerformanceSummary.Start();

            return drillDownPerformanceSummary;
        }

        private void Init(ICallContext context)
        {
            // File and user details are captured once, on the first start for a path, and are not
            // updated on later starts.
            if (!_refreshSummaryMap.ContainsKey(context.FilePath))
            {
                _refreshSummaryMap[context.FilePath] = new PerformanceSummary
                {
                    FileBoxName = context.File.FileBoxName,
                    UserName = context.UI.AddinManager.AppContext.ConfigSettings.UserName,
                    DocumentVersionId = context.File.DocumentVersionId,
                    DocumentId = context.File.DocumentId
                };
            }
        }
    }
}
