/*
 * Registers the same date picker under a separate ribbon id. Only the analytics event, the icon
 * and the tooltip for an invalid file differ from the base handler.
 */
using AddinAPI;
using AddinInterfaces.Interfaces;
using AddinMenu.MenuHandlers;
using AddinPowerPointMenu.Properties;
using System.Drawing;

namespace AddinPowerPointMenu.MenuHandlers
{
    [MenuHandler(Names = new[] { "pp_date_picker_connect" })]
    public class DatePickerPptConnect : DatePickerPpt
    {
        protected override AnalyticsData Analytics(ICallContext context)
        {
            return new AnalyticsDataExcel(AnalyticsConstants.PP_DATE_PICKER_OPEN_CONNECT, context);
        }

        public override Bitmap GetBitmap(ICallContext context)
        {
            return Resources.DatePicker_ppt_connect_48x48;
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
