using System.Drawing;

namespace DotNetUtils
{
    public interface IDrawingUtils
    {
        /// <summary>
        /// The color a hex text such as "#1F4E79" names; the fallback when the text is empty or
        /// names no color.
        /// </summary>
        Color GetColor(string hexColor, Color fallback);
    }
}
