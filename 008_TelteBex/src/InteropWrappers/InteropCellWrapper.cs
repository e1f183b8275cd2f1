/*
 * Adapts report-builder cell data to Excel interop ranges by reading and writing values and
 * formulas and applying alignment, number formats, borders, fill and font. PutValue with a
 * DataType first converts the raw value through the private GetValue, then forces text format for
 * strings before writing. SetFormula undoes that text format so a new formula is not kept as
 * literal text. The detailed SetStyle applies alignment, indent and number format first, and then
 * borders, fill and font only when both style inputs are present. Colors come from the injected
 * IDrawingUtils with explicit fallbacks, and failures in styling and conversion are logged instead
 * of thrown.
 */
using System;
using System.Drawing;
using TalveZo.DotNet.Infra.Abstracts;
using Talvezo.DotNet.Models;
using Talvezo.DotNet.Models.ReportBuilder;
using DotNetUtils;

namespace TelteBex.InteropWrappers
{
    using global::AddinInterfaces;
    using ExcelExtensions;

    using Microsoft.Office.Interop.Excel;

    using Style = Microsoft.Office.Interop.Excel.Style;
    using AddinInterfaces.Models;

    public class InteropCellWrapper : ICellWrapper<Worksheet, Range, Style>
    {
        private const string EmptyStyle = "empty_style";
        /// <summary>
        /// Resolves color strings from the style data into Color values, taking the fallback color
        /// passed with each call.
        /// </summary>
        private readonly IDrawingUtils _drawingUtils;
        public InteropCellWrapper(IDrawingUtils drawingUtils) {
            _drawingUtils = drawingUtils;
        }

        public string GetFullAddress(Range cell) => cell.TryGetFullAddressWithoutExcelName();
        /// <summary>
        /// HasFormula comes back as an object; only a boxed true counts, so any other value,
        /// including a non-bool result, gives false.
        /// </summary>
        public bool IsFormula(Range cell) => cell.HasFormula is bool hasFormula && hasFormula;
        public string GetFormula(Range cell) => cell.Formula?.ToString();

        public void SetFormula(Range cell, string formula)
        {
            // Excel keeps a formula typed into a Text-formatted cell as plain text, so the Text
            // format that PutValue sets for strings is reset to General first; an empty or
            // whitespace formula leaves the format alone.
            if (!formula.IsNullOrWhiteSpace() && cell.NumberFormat == RangeExtensions.TEXT_FORMAT)
            {
                cell.NumberFormat = RangeExtensions.GENERAL_FORMAT;
            }
            cell.TrySetFormula(formula);
        }

        /// <summary>
        /// Excel cell indexes are 1-based, so row 1 and column 1 address A1.
        /// </summary>
        public Range GetCell(Worksheet worksheet, int row, int column) => worksheet.Cells[row, column];

        public void SetValue(Range cell, object value)
        {
            cell.TrySetValue(value);
        }

        public void PutValue(Range cell, object value) => SetValue(cell, value);

        public void PutValue(Range cell, object value, DataType dataType)
        {
            // The conversion runs with GetValue's defaults, so null or DBNull becomes null and a
            // DateTime arrives as a unix timestamp to convert.
            var adaptedValue = GetValue(cell, value, dataType);
            // Text format stops Excel from reinterpreting strings such as "007" or "1/2" as
            // numbers or dates.
            if (dataType == DataType.String)
            {
                cell.NumberFormat = RangeExtensions.TEXT_FORMAT;
            }
            SetValue(cell, adaptedValue);
        }

        public object GetValue(Range cell) => cell.Value;
        public string GetStringValue(Range cell) => cell.StringValue();

        public void SetStyle(Range cell, Style style) {
            cell.Style = style;
        }

        public void SetStyle(Range cell, ReportBuilderCellStyleData styleData, ReportBuilderCellData cellData, bool setCustomStyle)
        {
            // A missing style or missing cell data is logged and the cell is left unchanged.
            if (cell.Style == null)
            {
                LogHelper.Error($"{GetType().Name}.SetStyle - cell style is null");
                return;
            }
            if (cellData == null)
            {
                LogHelper.Error($"{GetType().Name}.SetStyle - cell data is null");
                return;
            }

            try
            {
                var style = cell.Style;
                // Null alignment falls back to left or center; any other unrecognised string is
                // also mapped to left or center by the helpers.
                cell.HorizontalAlignment = GetHAlignment(cellData?.HorizontalAlignment) ?? XlHAlign.xlHAlignLeft;
                cell.VerticalAlignment = GetVAlignment(cellData.VerticalAlignment) ?? XlVAlign.xlVAlignCenter;
                cell.IndentLevel = cellData.Level;
                SetFormat(cell, cellData);

                // Alignment, indent and number format are applied even when there is no style;
                // only the border, fill and font steps below are skipped.
                if (cellData.Style == null || styleData == null)
                {
                    return;
                }

                if (styleData.Border != null)
                {
                    SetBordersCollection(cell.Borders, styleData.Border);
                }

                // The fill is always made solid, with White passed as the fallback when FillColor
                // does not resolve.
                Color color = _drawingUtils.GetColor(styleData.FillColor, Color.White);
                cell.Interior.Pattern = XlPattern.xlPatternSolid;
                cell.TrySetColor(color);

                // The font color is set before the null-Font check, so a style without Font data
                // still gets the Black fallback.
                Color colorFont = _drawingUtils.GetColor(styleData.Font?.Color, Color.Black);
                cell.TrySetFontColor(colorFont);
                if (styleData.Font == null)
                {
                    return;
                }

                cell.Font.Italic = styleData.Font.IsItalic;
                cell.Font.Underline =
                    (XlUnderlineStyle)(styleData.Font.IsUnderline ? XlUnderlineStyle.xlUnderlineStyleSingle : XlUnderlineStyle.xlUnderlineStyleNone);
                // A size of zero or less keeps the font size of the style captured before any
                // changes.
                cell.Font.Size = styleData.Font.Size > 0 ? styleData.Font.Size : style.Font.Size;
                cell.Font.Bold = styleData.Font.IsBold;
                // An empty or null font name falls back to Arial.
                cell.Font.Name = !styleData.Font.Name.IsNullOrEmpty() ? styleData.Font.Name : "Arial";
            }
            catch (Exception ex)
            {
                ex.LogExceptionError($"{GetType().Name}.SetStyle Failure!");
            }
        }

        public Style GetStyle(Range cell) => cell.Style;

        public void SetConditionalFormatting(Range cell, ReportBuilderIconSetConditionalFormattingData iconSetConditionalFormatting)
        {
        }

        private bool SetBorder(Border border, BorderStyle borderStyleData)
        {
            // Matching is case-sensitive; "Thin" gives a continuous line, and null or any unlisted
            // name removes the line.
            border.LineStyle = borderStyleData.Style switch {
                "Double" => XlLineStyle.xlDouble,
                "Dotted" => XlLineStyle.xlDot,
                "Dot" => XlLineStyle.xlDot,
                "Thin" => XlLineStyle.xlContinuous,
                "Dashed" => XlLineStyle.xlDash,
                "Dash" => XlLineStyle.xlDash,
                "DashDot" => XlLineStyle.xlDashDot,
                "DashDotDot" => XlLineStyle.xlDashDotDot,
                "SlantedDashDot" => XlLineStyle.xlSlantDashDot,
                _ => XlLineStyle.xlLineStyleNone
            };
            border.Color = _drawingUtils.GetColor(borderStyleData.Color, Color.Black);
            return true;
        }

        private XlHAlign? GetHAlignment(string alignmentAsString) => alignmentAsString switch {
            null => null,
            "Right" => XlHAlign.xlHAlignRight,
            "Center" => XlHAlign.xlHAlignCenter,
            _ => XlHAlign.xlHAlignLeft
        };

        private XlVAlign? GetVAlignment(string alignmentAsString) => alignmentAsString switch {
            null => null,
            "Top" => XlVAlign.xlVAlignTop,
            "Bottom" => XlVAlign.xlVAlignBottom,
            _ => XlVAlign.xlVAlignCenter
        };

        /// <summary>
        /// Edges are set in the order top, bottom, right, left and only where the border data has
        /// that edge; an exception stops the remaining edges, is logged, and gives false.
        /// </summary>
        private bool SetBordersCollection(Borders borders, BorderData borderData)
        {
            try
            {
                var topBorder = borders[XlBordersIndex.xlEdgeTop];
                if (topBorder != null && borderData.Top != null)
                {
                    SetBorder(topBorder, borderData.Top);
                }

                var bottomBorder = borders[XlBordersIndex.xlEdgeBottom];
                if (bottomBorder != null && borderData.Bottom != null)
                {
                    SetBorder(bottomBorder, borderData.Bottom);
                }

                var rightBorder = borders[XlBordersIndex.xlEdgeRight];
                if (rightBorder != null && borderData.Right != null)
                {
                    SetBorder(rightBorder, borderData.Right);
                }

                var leftBorder = borders[XlBordersIndex.xlEdgeLeft];
                if (leftBorder != null && borderData.Left != null)
                {
                    SetBorder(leftBorder, borderData.Left);
                }
            }
            catch (Exception ex)
            {
                ex.LogExceptionError($"{GetType().Name}.SetBordersCollection");
                return false;
            }

            return true;
        }

        private void SetFormat(Range cell, ReportBuilderCellData cellData)
        {
            try
            {
                // A null Type leaves the number format as it is.
                if (cellData?.Type == null)
                {
                    return;
                }

                var valueType = Types.FromString(cellData.Type);
                switch (valueType)
                {
                    case DataType.DateTime:
                    case DataType.Date:
                        // A date format that fails validation is replaced by month/day/year.
                        cell.NumberFormat = DateUtils.IsValidDateFormat(cellData.Format)
                            ? cellData.Format : "MM/DD/yyyy";
                        break;
                    case DataType.Int:
                        // Integers get a thousands separator, so 1234567 shows as 1,234,567.
                        cell.NumberFormat = "#,##0";
                        break;
                    case DataType.Float:
                        // Floats use the given Format, or an empty string when none is given;
                        // String and any other type keep their current number format.
                        cell.NumberFormat = cellData.Format ?? string.Empty;
                        break;
                }
            }
            catch (Exception ex)
            {
                ex.LogExceptionError("SetFormat");
            }
        }

        /// <summary>
        /// Converts a value to what is written into the cell; only parse or conversion failures
        /// reach the catch, which logs a warning and returns an empty string.
        /// </summary>
        private object GetValue(Range cell, object value, DataType dataType, bool formatNulls = false, bool dateAsFormattedString = false, string format = null)
        {
            try
            {
                if (!formatNulls && (value == null || value == DBNull.Value))
                {
                    return null;
                }

                // Only reached when formatNulls is true, and then null and DBNull become
                // DataProcessingExtensions.Null instead of null.
                if (value == null || value == DBNull.Value)
                {
                    return DataProcessingExtensions.Null;
                }

                if (dataType == DataType.DateTime)
                {
                    //date as long number = unix utc time
                    var strVal = value.ToString();
                    // Blank timestamp text is passed back as a string instead of being parsed.
                    if (strVal.IsNullOrWhiteSpace() || strVal.IsBlankOrNull())
                    {
                        return strVal.ToStringValueOrDefault();
                    }

                    // The formatted-string result needs both a format and dateAsFormattedString;
                    // otherwise the date is written as a number.
                    if (format != null && dateAsFormattedString)
                    {
                        return DateUtils.UnixTimestampToUtcDateTime(long.Parse(strVal)).ToString(format);
                    }
                    // The timestamp is read as seconds since the unix epoch in UTC and turned into
                    // an OLE Automation date, so "0" becomes 1970-01-01, which is 25569.
                    return DateUtils.UnixTimestampToUtcDateTime(long.Parse(strVal)).ToOADate();
                }
                else if (dataType == DataType.String)
                {
                    //Decode html entities
                    return value.ToString().HtmlDecode();
                }
                // Types other than DateTime and String pass through unchanged.
                return value;
            }
            catch (Exception ex)
            {
                ex.LogExceptionWarn($"{GetType().Name}.{nameof(GetValue)}, dataType = {dataType}, value = {value}");
            }
            return string.Empty;
        }
    }
}
