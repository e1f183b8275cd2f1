/*
 * Drill-down list menu handler bound to five control names; it supplies a fixed bitmap and
 * localized label, and picks its analytics record by role.
 */
using AddinInterfaces.Interfaces;
using AddinAPI;
using AddinMenu.Properties;
using System.Drawing;

namespace AddinMenu.MenuHandlers.DrillDown
{
    [MenuHandler(Names = new[]
    {
        "drilldown_list",
        "drilldown_list_menu",
        "drilldown_list_preview_menu",
        "drilldown_list_table_menu",
        "drilldown_list_connect"
    })]
    public class DrillDown : DrillDownBase
    {
        protected override AnalyticsData Analytics(ICallContext context)
        {
            // Visible by role gives DRILL_DOWN_LIST; otherwise DRILL_DOWN_LIST_CONNECT.
            string TrackName = IsVisibleByRole() ? AnalyticsConstants.DRILL_DOWN_LIST : AnalyticsConstants.DRILL_DOWN_LIST_CONNECT;
            // The Excel record with that name is built only when the base returns null.
            return base.Analytics(context) ??
                new AnalyticsDataExcel(TrackName, context);
        }

        public override Bitmap GetBitmap(ICallContext context)
        {
            return Resources.Drilldownlist_32x32;
        }

        public override string GetLabel(ICallContext context)
        {
            return Ctrl.RM.GetString("DrillDownListButton");
        }
    }
}
