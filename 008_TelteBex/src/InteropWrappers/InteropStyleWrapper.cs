/*
 * Applies report cell-style data to a named workbook style through Excel interop. AddOrUpdateStyle
 * obtains the style and passes any border data to SetBordersCollection, which calls SetBorder for
 * each edge that has data; the fill and font settings follow. Every color goes through the
 * injected drawing utilities with a fallback, and ColorTranslator.ToOle converts it into the OLE
 * integer that Excel stores. Failures are logged rather than thrown, and AddOrUpdateStyle signals
 * them by returning null. GetHAlignment and GetVAlignment turn alignment text into nullable Excel
 * alignment values.
 */
using System;
using System.Dynamic;
using Talvezo.DotNet.Infra.Abstracts;
using Microsoft.Office.Interop.Excel;
using ExcelStyle = Microsoft.Office.Interop.Excel.Style;
using ExcelWorkbook = Microsoft.Office.Interop.Excel.Workbook;
using ExcelWorksheet = Microsoft.Office.Interop.Excel.Worksheet;
using ExcelRange = Microsoft.Office.Interop.Excel.Range;
using Talvezo.DotNet.Models.ReportBuilder;
using ExcelExtensions;
using ExcelDna.Integration;
using DotNetUtils;

namespace TelteBex.InteropWrappers
{
    public class InteropStyleWrapper : IStyleWrapper<ExcelWorkbook, ExcelStyle>
    {
        /// <summary>
        /// Resolves the color values in the style data, using a fallback color the caller passes,
        /// for the fill, font and border colors.
        /// </summary>
        private readonly IDrawingUtils _drawingUtils;

        public InteropStyleWrapper(IDrawingUtils drawingUtils)
        {
            _drawingUtils = drawingUtils;
        }

        /// <summary>
        /// Returns the updated style, or null when an argument is null, the style can't be obtained
        /// or an interop call throws. Each property is written only when its current value differs.
        /// Any step completed before an exception stays applied.
        /// </summary>
        public ExcelStyle AddOrUpdateStyle(ExcelWorkbook workbook, string styleName, ReportBuilderCellStyleData styleData)
        {
            if (styleName == null)
            {
                LogHelper.Error($"{GetType().Name}.AddOrUpdateStyle - styleName is empty");
                return null;
            }
            if (styleData == null)
            {
                LogHelper.Error($"{GetType().Name}.AddOrUpdateStyle - styleData is null");
                return null;
            }
            try
            {
                ExcelStyle style = workbook.AddOrGetStyle(styleName);
                if (style == null)
                {
                    LogHelper.Error($"{GetType().Name}.AddOrUpdateStyle - could not add or get style with name = {styleName}");
                    return null;
                }
                // Borders are optional, and without border data the style's existing borders are
                // left as they are. The flag returned by SetBordersCollection is not checked, so a
                // border failure doesn't stop the fill and font steps.
                if (styleData.Border != null)
                {
                    SetBordersCollection(style.Borders, styleData.Border);
                }
                var fillColor = _drawingUtils.GetColor(styleData.FillColor, System.Drawing.Color.White);
                // The pattern is forced to solid on every call, so the fill always shows; when no
                // fill color is given, the White fallback is used.
                if ((XlPattern)style.Interior.Pattern != XlPattern.xlPatternSolid)
                {
                    style.Interior.Pattern = XlPattern.xlPatternSolid; // color formated as solid by default 
                }
                if (style.Interior.Color != System.Drawing.ColorTranslator.ToOle(fillColor))
                {
                    style.Interior.Color = System.Drawing.ColorTranslator.ToOle(fillColor);
                }

                // The font color is set even when Font is null, falling back to black. The early
                // return below then skips the other font properties.
                var fontColor = _drawingUtils.GetColor(styleData.Font?.Color, System.Drawing.Color.Black);                
                if (style.Font.Color != System.Drawing.ColorTranslator.ToOle(fontColor))
                {
                    style.Font.Color = System.Drawing.ColorTranslator.ToOle(fontColor);
                }
                if (styleData.Font == null)
                {
                    return style;
                }
                
                if (style.Font.Italic != styleData.Font.IsItalic)
                {
                    style.Font.Italic = styleData.Font.IsItalic;
                }
                var fontUnderlineStyle = styleData.Font.IsUnderline ? XlUnderlineStyle.xlUnderlineStyleSingle: XlUnderlineStyle.xlUnderlineStyleNone;
                if ((XlUnderlineStyle)style.Font.Underline != fontUnderlineStyle)
                {
                    style.Font.Underline = fontUnderlineStyle;
                }
                // A size of zero or less keeps the style's current size, which then compares equal
                // and is not rewritten, while a size of 12 on a style at 10 writes 12. Using
                // dynamic lets either the data's size or the COM value be compared with and
                // assigned to the COM property.
                dynamic size = styleData.Font.Size > 0 ? styleData.Font.Size: (object)style.Font.Size;
                if (style.Font.Size != size)
                {
                    style.Font.Size = size;
                }
                if (style.Font.Bold != styleData.Font.IsBold)
                {
                    style.Font.Bold = styleData.Font.IsBold;
                }
                // A null or empty font name falls back to Arial.
                var fontName = styleData.Font.Name;
                if (string.IsNullOrEmpty(fontName))
                {
                    fontName = "Arial";
                }
                if (style.Font.Name != fontName)
                {
                    style.Font.Name = fontName;
                }
                return style;
            }
            catch (Exception ex)
            {
                // The exception is logged and swallowed, so the caller only sees null.
                ExceptionUtils.LogExceptionError(ex, $"{GetType().Name}.AddOrUpdateStyle");
                return null;
            }
        }

        /// <summary>
        /// Maps the style text to an Excel line style and sets the edge color with black as the
        /// fallback. It always returns true.
        /// </summary>
        private bool SetBorder(Microsoft.Office.Interop.Excel.Border border, BorderStyle borderStyleData)
        {
            var xlBorder = border;
            XlLineStyle lineStyle;
            // Matching is exact and case-sensitive. "Dotted" and "Dot" give the same dotted line,
            // "Dashed" and "Dash" give the same dashed line, and "Thin" gives a continuous line.
            // Any other text, including null, removes the line.
            switch (borderStyleData.Style)
            {
                case "Double":
                    lineStyle = XlLineStyle.xlDouble;
                    break;
                case "Dotted":
                    lineStyle = XlLineStyle.xlDot;
                    break;
                case "Dot":
                    lineStyle = XlLineStyle.xlDot;
                    break;
                case "Thin":
                    lineStyle = XlLineStyle.xlContinuous;
                    break;
                case "Dashed":
                    lineStyle = XlLineStyle.xlDash;
                    break;
                case "Dash":
                    lineStyle = XlLineStyle.xlDash;
                    break;
                case "DashDot":
                    lineStyle = XlLineStyle.xlDashDot;
                    break;
                case "DashDotDot":
                    lineStyle = XlLineStyle.xlDashDotDot;
                    break;
                case "SlantedDashDot":
                    lineStyle = XlLineStyle.xlSlantDashDot;
                    break;
                default:
                    lineStyle = XlLineStyle.xlLineStyleNone;
                    break;
            }
            xlBorder.LineStyle = lineStyle;
            border.Color = System.Drawing.ColorTranslator.ToOle(_drawingUtils.GetColor(borderStyleData.Color, System.Drawing.Color.Black));
            return true;
        }

        /// <summary>
        /// Null text returns null, so a caller can tell that no alignment was given. "Right" and
        /// "Center" map directly, and any other text becomes left.
        /// </summary>
        private XlHAlign? GetHAlignment(string alignmentAsString)
        {
            if (alignmentAsString == null)
            {
                return null;
            }
            XlHAlign alignment;
            switch (alignmentAsString)
            {
                case "Right":
                    alignment = XlHAlign.xlHAlignRight;
                    break;
                case "Center":
                    alignment = XlHAlign.xlHAlignCenter;
                    break;
                case "Left":
                default:
                    alignment = XlHAlign.xlHAlignLeft;
                    break;
            }
            return alignment;
        }
        /// <summary>
        /// Null text returns null, "Top" and "Bottom" map directly, and any other text, "Middle"
        /// included, becomes center.
        /// </summary>
        private XlVAlign? GetVAlignment(string alignmentAsString)
        {
            if (alignmentAsString == null)
            {
                return null;
            }
            XlVAlign alignment;
            switch (alignmentAsString)
            {
                case "Top":
                    alignment = XlVAlign.xlVAlignTop;
                    break;
                case "Bottom":
                    alignment = XlVAlign.xlVAlignBottom;
                    break;
                case "Middle":
                default:
                    alignment = XlVAlign.xlVAlignCenter;
                    break;
            }
            return alignment;
        }
        
        /// <summary>
        /// Sets only the four outer edges of the style, and each one only when the data for that
        /// side is not null; diagonal and inside borders are not touched. If any interop call
        /// throws, it logs the error and returns false, and the edges already set stay set.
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
                ExceptionUtils.LogExceptionError(ex, this.GetType().Name + ".SetBordersCollection");
                return false;
            }
            return true;
        }
    }
}
