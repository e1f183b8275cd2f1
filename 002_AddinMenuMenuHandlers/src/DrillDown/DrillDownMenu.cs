/*
 * Favorite drill-down button where one handler serves twenty numbered slots, each resolved at call
 * time to an entry from the favorites stored in the active document. Label, visibility and the
 * action all call GetFavorite, so a slot with no matching favorite is hidden and unlabelled, and
 * if run anyway it shows an error instead of drilling. When a favorite is found, Do stores it in
 * Favorite before handing control to the inherited Do.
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
    // A hundred names: slots 1 through 20, each in five variants (plain, _menu, _table_menu,
    // _preview_menu and _connect), all routed to this class.
    [MenuHandler(Names = new[]
    {
        "drilldown_by_pivot_favorites_1",
        "drilldown_by_pivot_favorites_2",
        "drilldown_by_pivot_favorites_3",
        "drilldown_by_pivot_favorites_4",
        "drilldown_by_pivot_favorites_5",
        "drilldown_by_pivot_favorites_6",
        "drilldown_by_pivot_favorites_7",
        "drilldown_by_pivot_favorites_8",
        "drilldown_by_pivot_favorites_9",
        "drilldown_by_pivot_favorites_10",
        "drilldown_by_pivot_favorites_11",
        "drilldown_by_pivot_favorites_12",
        "drilldown_by_pivot_favorites_13",
        "drilldown_by_pivot_favorites_14",
        "drilldown_by_pivot_favorites_15",
        "drilldown_by_pivot_favorites_16",
        "drilldown_by_pivot_favorites_17",
        "drilldown_by_pivot_favorites_18",
        "drilldown_by_pivot_favorites_19",
        "drilldown_by_pivot_favorites_20",
        "drilldown_by_pivot_favorites_1_menu",
        "drilldown_by_pivot_favorites_2_menu",
        "drilldown_by_pivot_favorites_3_menu",
        "drilldown_by_pivot_favorites_4_menu",
        "drilldown_by_pivot_favorites_5_menu",
        "drilldown_by_pivot_favorites_6_menu",
        "drilldown_by_pivot_favorites_7_menu",
        "drilldown_by_pivot_favorites_8_menu",
        "drilldown_by_pivot_favorites_9_menu",
        "drilldown_by_pivot_favorites_10_menu",
        "drilldown_by_pivot_favorites_11_menu",
        "drilldown_by_pivot_favorites_12_menu",
        "drilldown_by_pivot_favorites_13_menu",
        "drilldown_by_pivot_favorites_14_menu",
        "drilldown_by_pivot_favorites_15_menu",
        "drilldown_by_pivot_favorites_16_menu",
        "drilldown_by_pivot_favorites_17_menu",
        "drilldown_by_pivot_favorites_18_menu",
        "drilldown_by_pivot_favorites_19_menu",
        "drilldown_by_pivot_favorites_20_menu",
        "drilldown_by_pivot_favorites_1_table_menu",
        "drilldown_by_pivot_favorites_2_table_menu",
        "drilldown_by_pivot_favorites_3_table_menu",
        "drilldown_by_pivot_favorites_4_table_menu",
        "drilldown_by_pivot_favorites_5_table_menu",
        "drilldown_by_pivot_favorites_6_table_menu",
        "drilldown_by_pivot_favorites_7_table_menu",
        "drilldown_by_pivot_favorites_8_table_menu",
        "drilldown_by_pivot_favorites_9_table_menu",
        "drilldown_by_pivot_favorites_10_table_menu",
        "drilldown_by_pivot_favorites_11_table_menu",
        "drilldown_by_pivot_favorites_12_table_menu",
        "drilldown_by_pivot_favorites_13_table_menu",
        "drilldown_by_pivot_favorites_14_table_menu",
        "drilldown_by_pivot_favorites_15_table_menu",
        "drilldown_by_pivot_favorites_16_table_menu",
        "drilldown_by_pivot_favorites_17_table_menu",
        "drilldown_by_pivot_favorites_18_table_menu",
        "drilldown_by_pivot_favorites_19_table_menu",
        "drilldown_by_pivot_favorites_20_table_menu",
        "drilldown_by_pivot_favorites_1_preview_menu",
        "drilldown_by_pivot_favorites_2_preview_menu",
        "drilldown_by_pivot_favorites_3_preview_menu",
        "drilldown_by_pivot_favorites_4_preview_menu",
        "drilldown_by_pivot_favorites_5_preview_menu",
        "drilldown_by_pivot_favorites_6_preview_menu",
        "drilldown_by_pivot_favorites_7_preview_menu",
        "drilldown_by_pivot_favorites_8_preview_menu",
        "drilldown_by_pivot_favorites_9_preview_menu",
        "drilldown_by_pivot_favorites_10_preview_menu",
        "drilldown_by_pivot_favorites_11_preview_menu",
        "drilldown_by_pivot_favorites_12_preview_menu",
        "drilldown_by_pivot_favorites_13_preview_menu",
        "drilldown_by_pivot_favorites_14_preview_menu",
        "drilldown_by_pivot_favorites_15_preview_menu",
        "drilldown_by_pivot_favorites_16_preview_menu",
        "drilldown_by_pivot_favorites_17_preview_menu",
        "drilldown_by_pivot_favorites_18_preview_menu",
        "drilldown_by_pivot_favorites_19_preview_menu",
        "drilldown_by_pivot_favorites_20_preview_menu",
        "drilldown_by_pivot_favorites_1_connect",
        "drilldown_by_pivot_favorites_2_connect",
        "drilldown_by_pivot_favorites_3_connect",
        "drilldown_by_pivot_favorites_4_connect",
        "drilldown_by_pivot_favorites_5_connect",
        "drilldown_by_pivot_favorites_6_connect",
        "drilldown_by_pivot_favorites_7_connect",
        "drilldown_by_pivot_favorites_8_connect",
        "drilldown_by_pivot_favorites_9_connect",
        "drilldown_by_pivot_favorites_10_connect",
        "drilldown_by_pivot_favorites_11_connect",
        "drilldown_by_pivot_favorites_12_connect",
        "drilldown_by_pivot_favorites_13_connect",
        "drilldown_by_pivot_favorites_14_connect",
        "drilldown_by_pivot_favorites_15_connect",
        "drilldown_by_pivot_favorites_16_connect",
        "drilldown_by_pivot_favorites_17_connect",
        "drilldown_by_pivot_favorites_18_connect",
        "drilldown_by_pivot_favorites_19_connect",
        "drilldown_by_pivot_favorites_20_connect"
    })]
    public class DrillDownMenu : DrillDownButtonBase
    {
        public override async Task Do(ICallContext context)
        {
            // Resolved afresh on each click, and Favorite is assigned before base.Do is awaited,
            // so it is already set when the inherited drill-down runs.
            Favorite = GetFavorite(context);
            if (Favorite == null)
            {
                // An unresolved slot ends the call here with the localized EntryNotFoundError
                // alert, and nothing is drilled.
                Ctrl.Alerts.ErrorMessage(Ctrl.RM.GetString("EntryNotFoundError"));
                return;
            }

            await base.Do(context);
        }

        public override Bitmap GetBitmap(ICallContext context)
        {
            return Resources.FavoritesItem_32x32;
        }

        public override string GetLabel(ICallContext context)
        {
            // Null when the slot has no favorite, which is the same case in which IsVisible hides
            // the button.
            return GetFavorite(context)?.DisplayName;
        }

        public override bool IsVisible(ICallContext context)
        {
            // Visibility follows the lookup exactly, so slots beyond the stored favorite count
            // stay hidden.
            return GetFavorite(context) != null;
        }

        // Maps the ribbon control's Tag to a favorite in the active document by treating the tag
        // as a 1-based slot number into the loaded list. Returns null when there is no running
        // document, no stored favorites, or the number falls outside 1..Count.
        protected virtual FavoriteDrillDown GetFavorite(ICallContext context)
        {
            // No running app or document means there is no storage to load favorites from, so the
            // slot is treated as empty.
            if (context.RunningApp?.Document == null)
            {
                return null;
            }

            // Favorites are reloaded from document storage on every call, including each label and
            // visibility query, and a null list makes every slot resolve to null.
            var favorites = Ctrl.DataStorage.LoadFavorites(context.RunningApp.Document);
            if (favorites == null)
            {
                return null;
            }

            var tag = context.RibbonControl.Tag;
            // Any tag whose converted value is below 1 is rejected by the next check.
            var dashInd = tag.ToIntOrZero();
            if (dashInd < 1)
            {
                return null;
            }

            // With 5 favorites, a tag converting to 7 returns null here, while one converting to 3
            // passes.
            if (dashInd > favorites.Count)
            {
                return null;
            }

            // The slot number is 1-based, so slot 3 reads favorites[2].
            return favorites[dashInd - 1];
        }

        public override bool IsEnabled(ICallContext context)
        {
            // Blocks the calling thread until the asynchronous file and loading check finishes,
            // then returns its result directly.
            return IsValidFileAndNotLoading(context).Result;
        }
    } // Class
}
