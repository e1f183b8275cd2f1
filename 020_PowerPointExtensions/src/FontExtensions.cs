/*
 * Copies a PowerPoint font's color and character formatting onto another font, reading each
 * property from source and writing it to target.
 */
using Microsoft.Office.Interop.PowerPoint;

namespace PowerPointExtensions
{
    public static class FontExtensions
    {
        public static void AssignFont(this Font target, Font source)
        {
            // These three color assignments are unguarded, so an exception here stops the whole
            // copy.
            target.Color.RGB = source.Color.RGB;
            target.Color.Brightness = source.Color.Brightness;
            target.Color.TintAndShade = source.Color.TintAndShade;
            // Theme and scheme color copies are wrapped so that any exception from them is
            // swallowed and the size, name and style assignments below still run.
            try
            {
                target.Color.ObjectThemeColor = source.Color.ObjectThemeColor;
            }
            catch
            {
            }
            try
            {
                target.Color.SchemeColor = source.Color.SchemeColor;
            }
            catch
            {
            }
            target.Size = source.Size;
            target.Name = source.Name;
            target.Bold = source.Bold;
            target.AutoRotateNumbers = source.AutoRotateNumbers;
            target.Emboss = source.Emboss;
            target.Italic = source.Italic;
            target.Shadow = source.Shadow;
            target.Subscript = source.Subscript;
            target.Underline = source.Underline;
            target.Superscript = source.Superscript;
            target.BaselineOffset = source.BaselineOffset;
            target.NameAscii = source.NameAscii;
        }
    }
}
