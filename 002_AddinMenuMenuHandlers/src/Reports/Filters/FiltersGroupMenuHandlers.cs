/*
 * Declares the ribbon and menu entries that group or root the filter commands. None of them does
 * any work in Do; they differ only in label, image, tooltip and visibility. FiltersRootExcel and
 * UnifiedFiltersRoot read the same "unified_filters_excel" flag with opposite results, so at most
 * one of them is visible. FiltersRootConnect is the only one that requires IsVisibleByRole to be
 * false.
 */
using System.Drawing;
using System.Threading.Tasks;
using AddinAPI;
using AddinInterfaces.Interfaces;
using Talvezo.DotNetModels.Reports;

namespace AddinMenu.MenuHandlers.Reports.Filters
{
    /// <summary>
    /// Group entry with a fixed, non-localized label whose visibility depends only on
    /// IsVisibleByRole.
    /// </summary>
    [MenuHandler(Names = new[] { "group_report_view" })]
    public class FiltersGroup : MenuHandlerBase
    {
        public override async Task Do(ICallContext context)
        {
            
        }

        public override Bitmap GetBitmap(ICallContext context)
        {
            return Properties.Resources.DataRoot_32x32;
        }

        public override string GetLabel(ICallContext context)
        {
            return "Report View";
        }

        public override bool IsVisible(ICallContext context)
        {
            return IsVisibleByRole();
        }
    }
    
    /// <summary>
    /// Shared base for the filter root entries: a localized FiltersButton label, a 48x48 image and
    /// visibility tied to Ctrl.WP's new-functions mode for the context.
    /// </summary>
    public abstract class FiltersRoot : ReportBase
    {
        public override async Task Do(ICallContext context)
        {
        }

        public override Bitmap GetBitmap(ICallContext context)
        {
            return Properties.Resources.Filter_48x48;
        }

        public override string GetLabel(ICallContext context)
        {
            return Ctrl.RM.GetString(nameof(ListCommands.FiltersButton));
        }

        public override bool IsVisible(ICallContext context)
        {
            return Ctrl.WP.IsNewFunctionsMode(context);
        }
    }

    [MenuHandler(Names = new[] { "filters_ribbon", "filters_menu", "filters_table_menu" })]
    public class FiltersRootExcel : FiltersRoot
    {
        // Shown only without the unified filters flag; with the flag on, UnifiedFiltersRoot takes
        // its place.
        public override bool IsVisible(ICallContext context)
        {
            bool hasUnifiedFiltersFF = Ctrl.UI.AddinManager.HasFeatureFlag("unified_filters_excel");
            return base.IsVisible(context) && !hasUnifiedFiltersFF;
        }

        public override bool IsEnabled(ICallContext context)
        {
            // The empty-file check runs first, and when it is true the base rule is not consulted.
            return !IsFileEmpty(context) && base.IsEnabled(context);
        }

        public override string GetToolTip(ICallContext context)
        {
            if (AddinManagers.Helpers.SplitFileHelper.IsSplitFileWithRestrictions(context, Ctrl))
            {
                return AddinManagers.Helpers.SplitFileHelper.GetSplitFileTooltip(Ctrl);
            }
            
            // The empty file is checked again here so the disabled button explains itself;
            // split-file restrictions take precedence over it.
            return  IsFileEmpty(context) ? Ctrl.RM.GetString(nameof(EmptyFileTooltipText.DisabledFilterButton))
                                :  base.GetToolTip(context);
        }

        // Replaces the base 48x48 image with the 32px one.
        public override Bitmap GetBitmap(ICallContext context)
        {
            return Properties.Resources.FiltersRoot_32px;
        }
    }
    
    [MenuHandler(Names = new[] { "unified_filters_root", "unified_filters_root_connect" })]
    public class UnifiedFiltersRoot : FiltersRoot
    {
        public override bool IsVisible(ICallContext context)
        {
            bool hasUnifiedFiltersFF = Ctrl.UI.AddinManager.HasFeatureFlag("unified_filters_excel");
            // Needs both the new-functions mode from the base class and the unified filters flag.
            return base.IsVisible(context) && hasUnifiedFiltersFF;
        }

        // This root adds no empty-file rule to either its tooltip or its enabled state.
        public override string GetToolTip(ICallContext context)
        {
            if (AddinManagers.Helpers.SplitFileHelper.IsSplitFileWithRestrictions(context, Ctrl))
            {
                return AddinManagers.Helpers.SplitFileHelper.GetSplitFileTooltip(Ctrl);
            }
            
            return base.GetToolTip(context);
        }

        public override Bitmap GetBitmap(ICallContext context)
        {
            return Properties.Resources.FiltersRoot_32px;
        }
    }

    [MenuHandler(Names = new[] { "filters_ribbon_pp" })]
    public class FiltersRootPP : FiltersRoot
    {
        // Always visible, ignoring the new-functions mode check in the base class.
        public override bool IsVisible(ICallContext context)
        {
            return true;
        }
        public override string GetToolTip(ICallContext context)
        {
            if (AddinManagers.Helpers.SplitFileHelper.IsSplitFileWithRestrictions(context, Ctrl))
            {
                return AddinManagers.Helpers.SplitFileHelper.GetSplitFileTooltip(Ctrl);
            }
            return base.GetToolTip(context);
        }
    }

    [MenuHandler(Names = new[] { "filters_root_connect" })]
    public class FiltersRootConnect : MenuHandlerBase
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
            return Ctrl.RM.GetString(nameof(ListCommands.FiltersRootConnect));
        }

        public override bool IsVisible(ICallContext context)
        {
            bool isConnectInFiltersFFOn = Ctrl.AddinManager.HasFeatureFlag("connect_using_filters");
            bool hasUnifiedFiltersFF = Ctrl.UI.AddinManager.HasFeatureFlag("unified_filters_excel");
            // Visible only when IsVisibleByRole is false, the "connect_using_filters" flag is on
            // and the unified filters flag is off. It is therefore never shown alongside
            // FiltersGroup.
            return !IsVisibleByRole() && isConnectInFiltersFFOn && !hasUnifiedFiltersFF;
        }
    }
}
