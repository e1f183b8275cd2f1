/*
 * Twelve ribbon slots that reuse the non-list filter lookup to offer a connect action for each
 * filter. To the inherited enabled and tooltip rules it adds a check that the file is valid and
 * not loading, read synchronously through .Result. It hides itself by role or when the file has no
 * non-list ribbon objects. An icon is returned only for objects that are not new lists.
 */
using AddinAPI;
using ExcelExtensions;
using AddinInterfaces.Interfaces;
using System.Collections.Generic;
using System.Drawing;
using AddinInterfaces.Models;
using AddinMenu;
using AddinMenu.MenuHandlers;
using DotNetUtils;
namespace AddinExcelMenu.MenuHandlers
{
    [MenuHandler(Names = new string[] { "filter_connect_1", "filter_connect_2", "filter_connect_3", "filter_connect_4", "filter_connect_5", "filter_connect_6", "filter_connect_7", "filter_connect_8", "filter_connect_9", "filter_connect_10", "filter_connect_11", "filter_connect_12" })]
    public class GlobalFilterConnectButton : FilterButtonRibbonExcel
    {
        public override bool IsEnabled(ICallContext context)
        {
            return base.IsEnabled(context) && IsValidFileAndNotLoading(context).Result;
        }
        public override string GetToolTip(ICallContext context)
        {
            // An invalid or loading file replaces the inherited tooltip with the save-file prompt.
            if (!IsValidFileAndNotLoading(context).Result)
                return Ctrl.RM.GetString("SaveFileTooltip");
            return base.GetToolTip(context);
        }
        public override bool IsVisible(ICallContext context)
        {
            try
            {
                // A true result from IsVisibleByRole hides the button.
                if (IsVisibleByRole())
                    return false;
                List<IRibbonObject> ribbonObjects = context.File.GetRibbonNonListObjects();
                if (ribbonObjects.Count <= 0)
                    return false;
                return true;
            }
            catch (System.Exception ex)
            {
                // Errors are logged and fall through to false, which hides the button.
                ex.LogExceptionError($"{nameof(GlobalFilterConnectButton)}->{nameof(IsVisible)}");
            }
            return false;
        }
        public override Bitmap GetBitmap(ICallContext context)
        {
            int? commandIndex = context.RibbonControl.GetCommandIndex();
            if (!commandIndex.HasValue)
                return null;
            IRibbonObject ribbonFilter = GetRibbonFilter(context);
            if (ribbonFilter == null)
                return null;
            if (ribbonFilter.IsNewList)
                return null;
            return Properties.Resources.GlobalFilter_connect_20x20;
        }
    }
}
