/*
 * Ribbon entry with a label from resources and no icon. It is shown only when both feature flags
 * are on and IsVisibleByRole returns false.
 */
using System.Drawing;
using System.Threading.Tasks;
using AddinAPI;
using AddinInterfaces.Interfaces;

namespace AddinMenu.MenuHandlers.Reports.Filters
{
    [MenuHandler(Names = new[] { "unified_filters_group_connect" })]
    public class UnifiedFiltersGroupConnect : MenuHandlerBase
    {
        public override async Task Do(ICallContext context)
        {
        }

        public override Bitmap GetBitmap(ICallContext context)
        {
            return null;
        }

        public override string GetLabel(ICallContext context)
        {
            return Ctrl.RM.GetString("FiltersRootConnect");
        }

        public override bool IsVisible(ICallContext context)
        {
            // The two flags are read through different paths, Ctrl.AddinManager and
            // Ctrl.UI.AddinManager, and both must be true for the entry to show.
            var connectUsingFilters = Ctrl.AddinManager.HasFeatureFlag("connect_using_filters");
            var unifiedFiltersExcel = Ctrl.UI.AddinManager.HasFeatureFlag("unified_filters_excel");
            return !IsVisibleByRole() && connectUsingFilters && unifiedFiltersExcel;
        }
    }
}
