/*
 * Plain data for a report theme: each named cell style holds a fill color, a font and four border
 * sides, and each side holds a style name and a color.
 */
using System.Collections.Generic;

namespace Talvezo.DotNet.Models.ReportBuilder
{
    /// <summary>
    /// The report's theme: its cell styles by name.
    /// </summary>
    public class ReportBuilderThemeData
    {
        /// <summary>
        /// Starts empty rather than null, so a theme without styles can be enumerated without a
        /// check.
        /// </summary>
        public Dictionary<string, ReportBuilderCellStyleData> CellStyles { get; set; } = new Dictionary<string, ReportBuilderCellStyleData>();
    }

    public class ReportBuilderCellStyleData
    {
        /// <summary>Hex color such as "#FFFFFF".</summary>
        public string FillColor { get; set; }
        /// <summary>
        /// Font and Border start null, unlike the theme's dictionary.
        /// </summary>
        public ReportBuilderFontData Font { get; set; }
        public BorderData Border { get; set; }
    }

    public class ReportBuilderFontData
    {
        public string Name { get; set; }
        public double Size { get; set; }
        public string Color { get; set; }
        public bool IsBold { get; set; }
        public bool IsItalic { get; set; }
        public bool IsUnderline { get; set; }
    }

    public class BorderData
    {
        /// <summary>
        /// A side left unset stays null; nothing here gives it a default.
        /// </summary>
        public BorderStyle Top { get; set; }
        public BorderStyle Bottom { get; set; }
        public BorderStyle Left { get; set; }
        public BorderStyle Right { get; set; }
    }

    public class BorderStyle
    {
        /// <summary>"Thin", "Double", "Dotted", "Dashed" ...</summary>
        public string Style { get; set; }
        public string Color { get; set; }
    }
}
