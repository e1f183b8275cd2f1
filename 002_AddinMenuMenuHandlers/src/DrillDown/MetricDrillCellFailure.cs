/*
 * Holds one metric drill cell failure as an error code, a reason and a flag that starts false
 * unless passed; all three are fixed at construction.
 */
namespace AddinMenu.MenuHandlers.DrillDown
{
    public sealed class MetricDrillCellFailure
    {
        public MetricDrillCellFailure(string errorCode, string reason, bool shownByCellEntry = false)
        {
            ErrorCode = errorCode;
            Reason = reason;
            ShownByCellEntry = shownByCellEntry;
        }

        public bool ShownByCellEntry { get; }
        public string ErrorCode { get; }
        public string Reason { get; }
    }
}
