/*
 * Optional text settings for AddText; font size defaults to 18.
 */
using Microsoft.Office.Core;

namespace PowerPointExtensions
{
    public class TextProperties
    {
        public bool Bold { get; set; }

        public int FontSize { get; set; } = 18;
    }
}
