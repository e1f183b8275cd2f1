/*
 * Declares a static LoadMenu entry point with an empty body, so calling it does nothing.
 */
using AddinAPI;
using AddinInterfaces;
using AddinMenu.MenuHandlers;
using AddinMenu.MenuHandlers.Reports;
using AddinPowerPointMenu.Properties;
using Talvezo.DotNet.WinUtils;
using Microsoft.Office.Interop.PowerPoint;

namespace AddinPowerPointMenu
{
    public class AddinPowerPointMenu
    {
        public static void LoadMenu()
        {
        }
    }
}
