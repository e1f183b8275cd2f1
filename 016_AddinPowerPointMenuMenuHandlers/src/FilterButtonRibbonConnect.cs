/*
 * Gives the numbered filter buttons a second ribbon id set with a fixed icon and stricter
 * visibility. The index lookup and the click flow are inherited unchanged.
 */
using AddinAPI;
using AddinInterfaces.Interfaces;
using AddinMenu;
using AddinMenu.MenuHandlers;
using AddinPowerPointMenu.Properties;
using DotNetUtils;
using System.Drawing;
using System;

namespace AddinPowerPointMenu.MenuHandlers
{
    [MenuHandler(Names = new[]
    {
        "filter_connect_1", "filter_connect_2", "filter_connect_3", "filter_connect_4",
        "filter_connect_5", "filter_connect_6", "filter_connect_7", "filter_connect_8",
        "filter_connect_9", "filter_connect_10", "filter_connect_11", "filter_connect_12"
    })]
    public class FilterButtonRibbonConnect : FilterButtonRibbonPP
    {
        public override Bitmap? GetBitmap(ICallContext context)
        {
            int? index = context.RibbonControl.GetCommandIndex();
            if (index == null)
                return null;

            // A button with no filter at its index gets no icon.
            if (GetRibbonFilter(context) == null)
                return null;

            return Resources.Filter_ppt_connect_48x48;
        }

        public override bool IsVisible(ICallContext context)
        {
            try
            {
                // The button is hidden for an invalid file, when logged out or when the workbook
                // is protected.
                if (!IsValidFile(context) || !Ctrl.WP.IsLoggedIn() || IsWorkbookProtected(context))
                {
                    return false;
                }

                // The button is visible only when the file has at least one non-list ribbon
                // object, and any exception is logged and hides it.
                return context.File.GetRibbonNonListObjects().Count > 0; 
            }
            catch (Exception ex)
            {
                ex.LogExceptionError("FilterButtonRibbonConnect->IsVisible", null);
            }

            return false;
        }
    }
}
