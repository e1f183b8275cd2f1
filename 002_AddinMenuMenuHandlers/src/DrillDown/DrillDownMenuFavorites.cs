/*
 * Favorites group button under five control names that shows a fixed bitmap and localized label,
 * is enabled only for a valid file that is not loading, and performs no action when invoked.
 */
using AddinInterfaces.Interfaces;
using AddinAPI;
using AddinMenu.Properties;
using System.Drawing;
using System.Threading.Tasks;
using AddinInterfaces.Models;
using DotNetUtils;

namespace AddinMenu.MenuHandlers.DrillDown
{
    [MenuHandler(Names = new[]
    {
        "drilldown_by_pivot_favorites",
        "drilldown_by_pivot_favorites_connect",
        "drilldown_by_pivot_favorites_menu",
        "drilldown_by_pivot_favorites_table_menu",
        "drilldown_by_pivot_favorites_preview_menu",
    })]
    public class DrillDownMenuFavorites : MenuHandlerBase
    {
        // Completes immediately, so clicking this entry changes nothing.
        public override async Task Do(ICallContext context)
        {
        }

        public override Bitmap GetBitmap(ICallContext context)
        {
            return Resources.Favorites_32x32;
        }

        public override string GetLabel(ICallContext context)
        {
            return Ctrl.RM.GetString("FavoritesButton");
        }

        public override bool IsEnabled(ICallContext context)
        {
            // Waits synchronously on the asynchronous validity check.
            return IsValidFileAndNotLoading(context).Result;
        }

    }
}
