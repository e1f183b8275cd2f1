/*
 * Counts drill-down failures and keeps only the first failure's message for display, logging a
 * warning for every one. Cell failures go through the same counter and also record the first
 * failing cell, its reason and a running total of failed cells.
 */
using DotNetUtils;

namespace AddinMenu.MenuHandlers.DrillDown
{
    public sealed class DrillDownFailures
    {
        public int Count { get; private set; }
        public string Shown { get; private set; }

        public void Record(string what, string text)
        {
            // Count is read before the private overload increments it, so only the first recorded
            // failure is flagged as shown.
            this.Record(what, text, Count == 0, true);
        }

        private void Record(string what, string text, bool shown, bool log)
        {
            Count++;
            if (Count == 1)
            {
                // A blank or whitespace message is stored as null, and later failures never
                // replace it.
                Shown = text.IsNullOrWhiteSpace() ? null : text;
            }

            if (log)
            {
                LogHelper.Warn($"DrillDown failure {Count}: {what}{(shown ? string.Empty : " (not shown: the first failure is)")}");
            }
        }

        public string FirstCell { get; private set; }
        public string FirstCellReason { get; private set; }
        public int FailedCells { get; private set; }

        public void RecordCell(string what, string cell, string reason, int cells = 1, bool log = true)
        {
            // Here the shown flag depends on FailedCells rather than Count, and it only changes
            // the wording of the log line.
            this.Record(what, reason, FailedCells == 0, log);
            if (FailedCells == 0)
            {
                FirstCell = cell.IsNullOrWhiteSpace() ? null : cell;
                FirstCellReason = reason.IsNullOrWhiteSpace() ? null : reason;
            }

            // Adds at least one per call: cells = 5 adds 5, while cells = 0 or -3 adds 1.
            FailedCells += System.Math.Max(1, cells);
        }
    }
}
