/*
 * Reads a ribbon control's Tag as a nullable integer command index.
 */
using DotNetUtils;
using Microsoft.Office.Core;


namespace AddinMenu
{
    public static class RibbonExtensions
    {
        public static int? GetCommandIndex(this IRibbonControl control)
        {
            return control.Tag.ToInt(true);
        }
    }           
}
