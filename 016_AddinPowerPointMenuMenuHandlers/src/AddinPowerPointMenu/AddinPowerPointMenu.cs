using AddinAPI;
using AddinInterfaces;
using AddinMenu.MenuHandlers;
using AddinMenu.MenuHandlers.Reports;
using AddinPowerPointMenu.Properties;
using Talvezo.DotNet.Utils;
using Talvezo.DotNet.Utils.Extensions;
using Talvezo.DotNet.Utils.Filters;
using Talvezo.DotNet.Utils.Logging;
using Talvezo.DotNet.WinUtils;
using Microsoft.Office.Interop.PowerPoint;

namespace AddinPowerPointMenu
{
    public class AddinPowerPointMenu
    {
        /// <summary>
        /// Does nothing; callers can invoke it without any menu state being set up.
        /// </summary>
        public static void LoadMenu()
        {
        }
    }
}
