/*
 * Top-level performance record for one document, holding the file box, the user and the document
 * ids, with refresh and drill-down summaries created up front so both start out non-null.
 */
using AddinInterfaces.Interfaces;
using Newtonsoft.Json;

namespace AddinInterfaces.Models.Performance
{
    public class PerformanceSummary
    {
        public string FileBoxName { get; set; }
        public string UserName { get; set; }
        public int DocumentId { get; set; }
        public int DocumentVersionId { get; set; }
        public RefreshPerformanceSummary Refresh { get; set; } = new RefreshPerformanceSummary();
        public DrillDownPerformanceSummary DrillDown { get; set; } = new DrillDownPerformanceSummary();
    }
}
