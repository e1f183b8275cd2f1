/*
 * Drives one ribbon button shared by twelve numbered control ids, each of which can stand for a
 * global filter. The button is visible only when the file has ribbon non-list objects and
 * IsVisibleByRole returns false. It is enabled only when the base allows it and the file is valid
 * and not loading; otherwise its tooltip asks the user to save the file. Its image is an empty or
 * a full connect icon, depending on whether the filter found for the control is applied.
 */
using System;
using System.Drawing;
using AddinAPI;
using AddinExcelMenu.Properties;
using DotNetUtils;
using AddinInterfaces.Interfaces;
using AddinMenu;
using AddinInterfaces.Models;

namespace AddinExcelMenu.MenuHandlers
{
    /// <summary>
    ///     Consistent with Power Bi and Tableau - connect and disconnect all global filters
    /// </summary>
    [MenuHandler(Names = new[]
    {
        "unified_filter_connect_1",
        "unified_filter_connect_2",
        "unified_filter_connect_3",
        "unified_filter_connect_4",
        "unified_filter_connect_5",
        "unified_filter_connect_6",
        "unified_filter_connect_7",
        "unified_filter_connect_8",
        "unified_filter_connect_9",
        "unified_filter_connect_10",
        "unified_filter_connect_11",
        "unified_filter_connect_12"
    })]
    public class UnifiedGlobalFilterConnectButton : FilterButtonRibbonExcel
    {
        public override bool IsEnabled(ICallContext context)
        {
            // Result waits synchronously on the async check. Because of the && short-circuit, the
            // check runs only when base.IsEnabled is true.
            return base.IsEnabled(context)
                && IsValidFileAndNotLoading(context).Result;
        }

        public override string GetToolTip(ICallContext context)
        {
            if (!IsValidFileAndNotLoading(context).Result)
            {
                return Ctrl.RM.GetString("SaveFileTooltip");
            }

            return base.GetToolTip(context);
        }

        public override bool IsVisible(ICallContext context)
        {
            try
            {
                //Check if any valid global filter exist
                var filters = context?.File?.GetRibbonNonListObjects();
                if (filters.IsNullOrEmpty())
                {
                    return false;
                }

                // At this point filters is known to be non-empty, so the result depends only on
                // the role check. Any exception from reading the objects is logged, and the button
                // is then hidden.
                return !IsVisibleByRole() && filters?.Count > 0;

            }
            catch (Exception e)
            {
                e.LogExceptionError("GlobalFilterConnectButton->" + nameof(IsVisible));
            }
            return false;
        }

        public override Bitmap GetBitmap(ICallContext context)
        {
            var commandIndex = context.RibbonControl.GetCommandIndex();
            // With no command index there is no way to tell which filter the control stands for,
            // so the button gets no image.
            if (commandIndex == null)
            {
                //Something went wrong
                return null;
            }

            IRibbonObject filter = GetRibbonFilter(context);
            if (filter == null)
            {
                return null;
            }

            //Different style of UnifiedFilter connect button by value
            return !filter.IsApplied(context, AddinManager)
                ? Resources.UnifiedFilter_empty_connect_24x24
                : Resources.UnifiedFilter_full_connect_24x24;
        }
    }
}
