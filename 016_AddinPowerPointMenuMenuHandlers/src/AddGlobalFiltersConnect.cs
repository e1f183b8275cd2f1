/*
 * Registers the same global filter flow under a separate ribbon id. Only the first analytics
 * event, the icon and the tooltip for an invalid file differ from the base handler.
 */
using AddinAPI;
using AddinInterfaces.Interfaces;
using AddinMenu.MenuHandlers;
using AddinMenu.MenuHandlers.Reports;
using AddinPowerPointMenu.Properties;
using System.Drawing;

namespace AddinPowerPointMenu.MenuHandlers
{
    [MenuHandler(Names = new[] { "pp_add_global_filter_connect" })]
    public class AddGlobalFiltersConnect : AddGlobalFilters
    {
        protected override AnalyticsData Analytics(ICallContext context)
        {
            return new AnalyticsDataExcel(AnalyticsConstants.PP_GLOBAL_FILTERS_OPEN_CONNECT, context);
        }

        public override Bitmap GetBitmap(ICallContext context)
        {
            return Resources.Filter_ppt_connect_48x48;
        }

        public override string GetToolTip(ICallContext context)
        {
            // An invalid file gets a tooltip for the disabled button, and otherwise the base
            // tooltip logic applies.
            if (!IsValidFile(context))
            {
                return Ctrl.RM.GetString("TooltipForDisabledMenuConnect");
            }

            return base.GetToolTip(context);
        }
    }
}
