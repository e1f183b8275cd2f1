using System.Drawing;
using Microsoft.Office.Core;

namespace AddinInterfaces.Models
{
    /// <summary>
    /// How a highlight shape is drawn: an unfilled dashed frame standing LineOffset points outside
    /// the highlighted range.
    /// </summary>
    public class HighlightFeatures
    {
        public Color LineColor { get; set; } = Color.FromArgb(0, 120, 215);
        public float LineThickness { get; set; } = 2f;
        public MsoLineDashStyle LineDashStyle { get; set; } = MsoLineDashStyle.msoLineDash;
        public float LineOffset { get; set; } = 2f;
    }
}
