// Stand-in for the AddinMenu resources (the .resx and its images are not in the sources):
// each image is a blank placeholder of the size its name gives; the string members hold only
// their resource key, which callers hand to Ctrl.RM.GetString.
using System.Collections.Generic;
using System.Drawing;

namespace AddinMenu.Properties
{
    /// <summary>
    /// All members are static, so no instance is needed to use them.
    /// </summary>
    internal class Resources
    {
        /// <summary>
        /// Caches one Bitmap per member name for the life of the process. Every read of a property
        /// returns the same shared object, so a caller that disposes it breaks every later read of
        /// that property.
        /// </summary>
        private static readonly Dictionary<string, Bitmap> _images = new Dictionary<string, Bitmap>();

        /// <summary>
        /// The constructor is empty; nothing here depends on instance state.
        /// </summary>
        internal Resources()
        {
        }

        /// <summary>
        /// Returns the cached bitmap for this name, or creates a size-by-size one on first use.
        /// Because the cache key is the name alone, the size matters only on the first call for
        /// that name.
        /// </summary>
        private static Bitmap Blank(string name, int size)
        {
            // The lock makes the lookup and the insert one step. Two threads reading the same
            // property for the first time therefore get the same bitmap, and the Dictionary, which
            // is not safe for concurrent writes, is never written by two threads at once.
            lock (_images)
            {
                if (!_images.TryGetValue(name, out var image))
                {
                    // new Bitmap(size, size) is 32-bit ARGB with every pixel zero, which means
                    // fully transparent.
                    image = new Bitmap(size, size);
                    _images[name] = image;
                }
                // The bitmap is returned while the lock is still held; work the caller does with
                // it happens outside the lock.
                return image;
            }
        }

        /// <summary>
        /// Each getter calls Blank on every read: the first read allocates the bitmap, and later
        /// reads return the cached one. For example, two reads of Account_connect_48x48 give the
        /// same 48-by-48 object.
        /// </summary>
        internal static Bitmap Account_connect_48x48 => Blank(nameof(Account_connect_48x48), 48);
        internal static Bitmap Analysis_32x32 => Blank(nameof(Analysis_32x32), 32);
        internal static Bitmap Analysis_48x48 => Blank(nameof(Analysis_48x48), 48);
        internal static Bitmap BudgetBuilder_48x48 => Blank(nameof(BudgetBuilder_48x48), 48);
        internal static Bitmap Clear_32x32 => Blank(nameof(Clear_32x32), 32);
        /// <summary>
        /// Names ending in _32px get 32 pixels, the same as the _32x32 names.
        /// </summary>
        internal static Bitmap ComparativeAnalysis_32px => Blank(nameof(ComparativeAnalysis_32px), 32);
        internal static Bitmap Contribution_32x32 => Blank(nameof(Contribution_32x32), 32);
        internal static Bitmap DataRoot_32x32 => Blank(nameof(DataRoot_32x32), 32);
        /// <summary>
        /// This is the only image here at 44 pixels; the others are 16, 32 or 48.
        /// </summary>
        internal static Bitmap DataTables_connect_44x44 => Blank(nameof(DataTables_connect_44x44), 44);
        internal static Bitmap DatePicker_32x32 => Blank(nameof(DatePicker_32x32), 32);
        internal static Bitmap Disconnect_32x32 => Blank(nameof(Disconnect_32x32), 32);
        internal static Bitmap DrillDownVisual_32px => Blank(nameof(DrillDownVisual_32px), 32);
        internal static Bitmap DrillDown_connect_48x48 => Blank(nameof(DrillDown_connect_48x48), 48);
        internal static Bitmap Drilldown_48x48 => Blank(nameof(Drilldown_48x48), 48);
        internal static Bitmap Drilldownby_32x32 => Blank(nameof(Drilldownby_32x32), 32);
        internal static Bitmap Drilldownlist_32x32 => Blank(nameof(Drilldownlist_32x32), 32);
        /// <summary>
        /// A string constant whose value is its own identifier, "ExportPDFButton". As a const it is
        /// compiled into each caller, not read at run time. The same holds for the other four
        /// string constants in this class.
        /// </summary>
        internal const string ExportPDFButton = nameof(ExportPDFButton);
        internal static Bitmap Export_48x48 => Blank(nameof(Export_48x48), 48);
        internal static Bitmap Export_connect_48x48 => Blank(nameof(Export_connect_48x48), 48);
        internal static Bitmap FavoritesItem_32x32 => Blank(nameof(FavoritesItem_32x32), 32);
        internal static Bitmap Favorites_32x32 => Blank(nameof(Favorites_32x32), 32);
        internal static Bitmap Filter_48x48 => Blank(nameof(Filter_48x48), 48);
        internal static Bitmap FiltersRoot_32px => Blank(nameof(FiltersRoot_32px), 32);
        internal static Bitmap FunctionsManagement_48x48 => Blank(nameof(FunctionsManagement_48x48), 48);
        internal static Bitmap Functions_32x32 => Blank(nameof(Functions_32x32), 32);
        internal static Bitmap GetData_connect_48x48 => Blank(nameof(GetData_connect_48x48), 48);
        internal static Bitmap GlobalFilter_connect_48x48 => Blank(nameof(GlobalFilter_connect_48x48), 48);
        internal static Bitmap Help_48x48 => Blank(nameof(Help_48x48), 48);
        internal static Bitmap Help_connect_48x48 => Blank(nameof(Help_connect_48x48), 48);
        internal static Bitmap InfoIcon_32x32 => Blank(nameof(InfoIcon_32x32), 32);
        internal static Bitmap Info_32x32 => Blank(nameof(Info_32x32), 32);
        internal static Bitmap ListsButton_32px => Blank(nameof(ListsButton_32px), 32);
        internal static Bitmap Logout_32x32 => Blank(nameof(Logout_32x32), 32);
        internal static Bitmap Lookups_connect_48x48 => Blank(nameof(Lookups_connect_48x48), 48);
        internal static Bitmap Lookups_connect_warning_48x48 => Blank(nameof(Lookups_connect_warning_48x48), 48);
        internal const string NewVersionButton = nameof(NewVersionButton);
        internal static Bitmap NewVersion_connect_48x48 => Blank(nameof(NewVersion_connect_48x48), 48);
        /// <summary>
        /// Images named 16x16 get 16 pixels, as do the two icon images at the end.
        /// </summary>
        internal static Bitmap OutsideBorders_16x16 => Blank(nameof(OutsideBorders_16x16), 16);
        internal static Bitmap Process_32x32 => Blank(nameof(Process_32x32), 32);
        internal static Bitmap Publish_Items_new_connect_48x48 => Blank(nameof(Publish_Items_new_connect_48x48), 48);
        internal static Bitmap Refresh_32x32 => Blank(nameof(Refresh_32x32), 32);
        internal static Bitmap ReportBuilder_48x48 => Blank(nameof(ReportBuilder_48x48), 48);
        internal static Bitmap Rollforward_48x48 => Blank(nameof(Rollforward_48x48), 48);
        internal static Bitmap ScanInProgress_32x32 => Blank(nameof(ScanInProgress_32x32), 32);
        internal static Bitmap SubmitDraft_16x16 => Blank(nameof(SubmitDraft_16x16), 16);
        internal static Bitmap SubmitFinal_16x16 => Blank(nameof(SubmitFinal_16x16), 16);
        internal static Bitmap Submit_48x48 => Blank(nameof(Submit_48x48), 48);
        internal static Bitmap SyncNow_connect_48x48 => Blank(nameof(SyncNow_connect_48x48), 48);
        internal static Bitmap SyncNow_ppt_connect_warning_48x48 => Blank(nameof(SyncNow_ppt_connect_warning_48x48), 48);
        internal static Bitmap Tables_48x48 => Blank(nameof(Tables_48x48), 48);
        internal static Bitmap TimeDim_32x32 => Blank(nameof(TimeDim_32x32), 32);
        internal const string UniversityButton = nameof(UniversityButton);
        internal const string UpgradeVersionTooltip = nameof(UpgradeVersionTooltip);
        internal static Bitmap Upload_48x48 => Blank(nameof(Upload_48x48), 48);
        internal static Bitmap User_32x32 => Blank(nameof(User_32x32), 32);
        internal static Bitmap User_48x48 => Blank(nameof(User_48x48), 48);
        internal static Bitmap Useropenedfile_32x32 => Blank(nameof(Useropenedfile_32x32), 32);
        internal static Bitmap VersionsUpdate_48x48 => Blank(nameof(VersionsUpdate_48x48), 48);
        internal const string VolatileFunctionsButton = nameof(VolatileFunctionsButton);
        /// <summary>
        /// These two names carry no size, so 16 is passed explicitly; the cache still keys them by
        /// name alone.
        /// </summary>
        internal static Bitmap icon_fail => Blank(nameof(icon_fail), 16);
        internal static Bitmap icon_success => Blank(nameof(icon_success), 16);
    }
}
