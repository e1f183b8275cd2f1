/*
 * Turns a hex color text into a Color. It adds a missing leading "#" before
 * ColorTranslator.FromHtml parses it. Blank text, or text that throws while parsing, returns the
 * fallback.
 */
using System;
using System.Drawing;

namespace DotNetUtils
{
    public class DrawingUtils : IDrawingUtils
    {
        public Color GetColor(string hexColor, Color fallback)
        {
            if (string.IsNullOrWhiteSpace(hexColor))
            {
                return fallback;
            }

            var text = hexColor.Trim();
            // So "1F4E79" is read the same as "#1F4E79".
            if (!text.StartsWith("#", StringComparison.Ordinal))
            {
                text = "#" + text;
            }

            try
            {
                return ColorTranslator.FromHtml(text);
            }
            catch (Exception)
            {
                return fallback;
            }
        }
    }
}
