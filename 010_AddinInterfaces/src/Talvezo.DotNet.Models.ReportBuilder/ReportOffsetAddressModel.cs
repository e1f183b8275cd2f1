namespace Talvezo.DotNet.Models.ReportBuilder
{
    /// <summary>
    /// A cell's place relative to the report's first cell.
    /// </summary>
    public class ReportOffsetAddressModel
    {
        public int RowOffset { get; set; }
        public int ColumnOffset { get; set; }

        public override bool Equals(object obj) =>
            obj is ReportOffsetAddressModel other && other.RowOffset == RowOffset && other.ColumnOffset == ColumnOffset;

        public override int GetHashCode() => RowOffset * 397 ^ ColumnOffset;
    }
}
