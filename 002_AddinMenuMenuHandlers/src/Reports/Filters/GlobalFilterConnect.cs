/*
 * Ribbon handler for the global filter connect button, built on AddGlobalFilters. It keeps the
 * base enabled rule and also requires IsValidFileAndNotLoading, and it swaps in its own tooltip
 * when that check fails.
 */
using AddinAPI;
using AddinInterfaces.Interfaces;
using System.Drawing;

namespace AddinMenu.MenuHandlers.Reports.Filters
{
    [MenuHandler(Names = new[] { "global_filter_connect" })]
    public class GlobalFilterConnect : AddGlobalFilters
    {
        public override bool IsEnabled(ICallContext context)
        {
            return base.IsEnabled(context)
                && IsValidFileAndNotLoading(context).Result;
        }

        public override string GetToolTip(ICallContext context)
        {
            // The same check that disables the button in IsEnabled picks this tooltip, so the
            // state and the message stay in step.
            if (!IsValidFileAndNotLoading(context).Result)
            {
                return Ctrl.RM.GetString("GlobalFilterConnectTooltip");
            }

            return base.GetToolTip(context);
        }

        public override string GetLabel(ICallContext context)
        {
            return Ctrl.RM.GetString("GlobalFilterConnect");
        }

        public override Bitmap GetBitmap(ICallContext context)
        {
            return Properties.Resources.GlobalFilter_connect_48x48;
        }
        public override bool IsVisible(ICallContext context)
        {
            return !IsVisibleByRole();
        }
    }
}
