using System.Collections.Generic;

namespace Talvezo.DotNet.Models.ReportBuilder
{
    /// <summary>
    /// A report row's height and freeze flag; Id is the row's command id, Index its row when the id
    /// is not found.
    /// </summary>
    public class RowStyle
    {
        public string Id { get; set; }
        public int Index { get; set; }
        public double Height { get; set; }
        public bool Freeze { get; set; }
    }

    public class ColumnStyle
    {
        public string Id { get; set; }
        public int Index { get; set; }
        public double Width { get; set; }
        public bool Hidden { get; set; }
        public bool Freeze { get; set; }
    }

    /// <summary>
    /// A formula reference: the cell RowOffset/ColumnOffset away from a named cell, with "$"
    /// before the column and/or row when anchored.
    /// </summary>
    public class ReportBuilderFormulaAddress
    {
        /// <summary>The row or column id whose name the offset is measured from; none: the report's own name.</summary>
        public string RefId { get; set; }
        /// <summary>"row" or "column" (the kind of RefId).</summary>
        public string RefObject { get; set; }
        public int? RowOffset { get; set; }
        public int? ColumnOffset { get; set; }
        public bool IsRowAnchored { get; set; }
        public bool IsColumnAnchored { get; set; }
    }

    /// <summary>
    /// State shared by the steps of one ApplyCommands run.
    /// </summary>
    public class ReportBuilderCommandsState
    {
        public string ReportKind { get; set; }
    }
}
