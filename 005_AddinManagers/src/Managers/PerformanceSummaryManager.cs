/*
 * Tracks one PerformanceSummary per file path, and each summary holds the latest refresh timing
 * and the latest drill-down timing. Starting a refresh or drill-down first creates the file's
 * summary if it is absent, copying its identity fields from the call context. It then puts a new,
 * started timing object into the matching slot and returns that object to the caller. Readers get
 * the stored summary, or null for a null or unknown path.
 */
using System.Collections.Concurrent;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models.Performance;
using DotNetUtils;

namespace AddinManagers.Managers
{
    /// <summary>
    /// Keeps the last refresh and drill-down performance summary per file.
    /// </summary>
    public class PerformanceSummaryManager : IPerformanceSummaryManager
    {
        public PerformanceSummary GetLastSummary(ICallContext context)
        {
            return GetLastSummary(context.FilePath);
        }

        public PerformanceSummary GetLastSummary(string fileName)
        {
            // ConcurrentDictionary throws on a null key, so a null path is answered with null
            // before the lookup.
            if (fileName == null)
            {
                return null;
            }

            // there is no concurrency for the same document, this is safe
            return _refreshSummaryMap.TryGetValue(fileName, out var summary) ? summary : null;
        }

        public RefreshPerformanceSummary RefreshStarted(ICallContext context)
        {
            Init(context);
            // The new object replaces any earlier refresh summary, so only the last run is kept,
            // and the drill-down slot is left alone.
            var result = _refreshSummaryMap[context.FilePath].Refresh = new RefreshPerformanceSummary();
            result.Start();
            return result;
        }

        public DrillDownPerformanceSummary DrillDownStarted(ICallContext context)
        {
            Init(context);
            var result = _refreshSummaryMap[context.FilePath].DrillDown = new DrillDownPerformanceSummary();
            result.Start();
            return result;
        }

        private void Init(ICallContext context)
        {
            // Identity fields are captured only on the first use of a path, and later calls keep
            // them even if the context carries other document ids.
            if (!_refreshSummaryMap.ContainsKey(context.FilePath))
            {
                _refreshSummaryMap[context.FilePath] = new PerformanceSummary
                {
                    FileBoxName = context.File.FileBoxName,
                    UserName = context.UI.AddinManager.AppContext.ConfigSettings.UserName,
                    DocumentVersionId = context.File.DocumentVersionId,
                    DocumentId = context.File.DocumentId,
                };
            }
        }

        // Concurrent: summaries may be written and read on different threads.
        private readonly ConcurrentDictionary<string, PerformanceSummary> _refreshSummaryMap = new ConcurrentDictionary<string, PerformanceSummary>();
    }
}
