using System.Collections.Generic;

namespace Talvezo.DotNet.Models.ReportBuilder
{
    /// <summary>
    /// What one report cell is to show: a value or a formula, its type and format, alignment,
    /// indent level and the name of its style in the theme.
    /// </summary>
    public class ReportBuilderCellData
    {
        public object Value { get; set; }
        /// <summary>
        /// A formula whose {key} placeholders stand for the cells named in FormulaAddresses.
        /// </summary>
        public string Formula { get; set; }
        public Dictionary<string, ReportBuilderFormulaAddress> FormulaAddresses { get; set; }
        /// <summary>A DataType name ("String", "Int", "Float", "Date" ...).</summary>
        public string Type { get; set; }
        public string Format { get; set; }
        public string Style { get; set; }
        public string HorizontalAlignment { get; set; }
        public string VerticalAlignment { get; set; }
        public int Level { get; set; }
        public bool IsUserCell { get; set; }
        public bool CleanCell { get; set; }
        public ReportBuilderIconSetConditionalFormattingData IconSetConditionalFormatting { get; set; }
        /// <summary>What the cell held before this update (set by the command activator).</summary>
        public ReportBuilderCellDataActions Actions { get; set; }
    }

    public class ReportBuilderCellDataActions
    {
        public bool IsUserCell { get; set; }
        public bool CleanCell { get; set; }
        public string Formula { get; set; }
        public object Value { get; set; }

        /// <summary>
        /// The value adds nothing when the cell has a formula: writing the formula back gives it.
        /// </summary>
        public bool IsValueRedundant() => !string.IsNullOrEmpty(Formula);
    }

    public class ReportBuilderIconSetConditionalFormattingData
    {
        public string IconSet { get; set; }
    }
}
