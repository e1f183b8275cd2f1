/*
 * Drives the numbered ribbon buttons that show filters and lists. Each button's command index
 * picks one object from a collection that a subclass supplies, and that object decides the
 * button's label, icon, tooltip and click behavior. GetRibbonFilter is the shared lookup behind
 * all of these. It returns null when no file is open or the control has no index, which leaves the
 * label empty, the icon null and the button disabled. Clicks send table filters and other filters
 * down separate paths, and any exception is shown as an error alert. The two concrete classes
 * differ only in whether they read the file's non-list objects or its lists.
 */
using System;
using System.Drawing;
using System.Text;
using System.Threading.Tasks;
using AddinAPI;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using ExcelExtensions;
using AddinMenu;
using AddinMenu.MenuHandlers;
using DotNetUtils;
namespace AddinExcelMenu.MenuHandlers
{
    public abstract class FilterButtonRibbonButtonExcel : FiltersButtonBase
    {
        /// <summary>
        /// Supplies the collection that the command index is looked up in, so each subclass decides
        /// which objects of the file its buttons map to.
        /// </summary>
        protected abstract RibbonFilters GetObjects(ICallContext context);
        public override async Task Do(ICallContext context)
        {
            // Returns early when IsRunningOrLoading reports true, so a click in that state does
            // nothing.
            if (IsRunningOrLoading(context))
                return;
            try
            {
                DotNetUtils.LogHelper.Info("FilterButtonRibbonButtonExcel " + context.FilePath);
                IRibbonObject ribbonFilter = GetRibbonFilter(context);
                if (ribbonFilter == null)
                    return;
                FilterBaseInfo filterBaseInfo = ribbonFilter.ToFilterBaseInfo(context.FilePath);

                // Table filters are dispatched by id even when ToFilterBaseInfo yields null; every
                // other type needs a non-null FilterBaseInfo, or the click does nothing.
                if (ribbonFilter.RibbonObjectType == RibbonObjectType.tableFilter)
                    await DoTableFilter(context, ribbonFilter.Id, ribbonFilter);
                else if (filterBaseInfo != null)
                    await DoWidgetOrGlobalFilter(context, filterBaseInfo);
            }
            catch (Exception ex)
            {
                // Errors surface as an alert with the exception message and do not propagate out
                // of the ribbon callback.
                Ctrl.Alerts.ErrorMessage(ex.Message);
            }
        }

        public override Bitmap GetBitmap(ICallContext context)
        {
            int? commandIndex = context.RibbonControl.GetCommandIndex();
            if (!commandIndex.HasValue)
                return null;
            IRibbonObject filterButton = GetRibbonFilter(context);
            if (filterButton == null)
                return null;
            // The icon has four states, not applied or applied crossed with filter or list; for
            // example, an unapplied list shows Listrempty.
            if (!filterButton.IsApplied(context, AddinManager))
            {
                if (!filterButton.IsNewList)
                    return Properties.Resources.Filterempty_32x32;
                else
                    return Properties.Resources.Listrempty_32x32;
            }
            if (!filterButton.IsNewList)
                return Properties.Resources.Filterapplied_32x32;
            else
                return Properties.Resources.Listapplied_32x32;
        }

        public override string GetLabel(ICallContext context)
        {
            IRibbonObject filterButton = GetRibbonFilter(context);
            // Decodes HTML entities, then doubles each ampersand because a single & in an Office
            // ribbon label marks an accelerator key; for example, "R&amp;D" becomes "R&&D" and
            // displays as R&D.
            return filterButton?.DisplayName?.HtmlDecode()?.Replace("&", "&&") ?? string.Empty;
        }

        protected IRibbonObject GetRibbonFilter(ICallContext context)
        {
            if (context.RunningApp.File.IsNullOrWhiteSpace())
                return null;
            int? commandIndex = context.RibbonControl.GetCommandIndex();
            if (!commandIndex.HasValue)
                return null;
            return GetObjects(context).GetFilterByCustomOrder(commandIndex.Value);
        }

        public override bool IsEnabled(ICallContext context)
        {
            // Split files with restrictions disable the button outright, before any other check
            // runs.
            if (AddinManagers.Helpers.SplitFileHelper.IsSplitFileWithRestrictions(context, Ctrl))
                return false;

            // Enabled only when no load is in progress, an object exists for this index, no
            // Electron window is open and the user is logged in.
            return !Ctrl.WP.IsFileLoading(context) && GetRibbonFilter(context) is not null && !Ctrl.WP.IsElectronOpenedNow && Ctrl.WP.IsLoggedIn();
        }

        public override string GetToolTip(ICallContext context)
        {
            if (AddinManagers.Helpers.SplitFileHelper.IsSplitFileWithRestrictions(context, Ctrl))
                return AddinManagers.Helpers.SplitFileHelper.GetSplitFileTooltip(Ctrl);

            IRibbonObject filterButton = GetRibbonFilter(context);
            if (filterButton == null)
                return "";
            // In manual calculation mode the tooltip shows that warning in place of the values;
            // the check comes after the null test, so slots without an object still get an empty
            // tooltip.
            if (!Ctrl.WP.IsAutoCalculateMode(context))
                return Ctrl.RM.GetString("ExcelCalculationsManual");
            return filterButton.GetValuesOrDefaultTooltip(context, AddinManager);
        }
    }
    /// <summary>
    /// Twelve fixed slots backed by the file's non-list ribbon objects.
    /// </summary>
    [MenuHandler(Names = new string[] { "filter_1", "filter_2", "filter_3", "filter_4", "filter_5", "filter_6", "filter_7", "filter_8", "filter_9", "filter_10", "filter_11", "filter_12" })]
    public class FilterButtonRibbonExcel : FilterButtonRibbonButtonExcel
    {
        protected override RibbonFilters GetObjects(ICallContext context)
        {
            return context.File.GetRibbonNonListObjects();
        }
    }
    /// <summary>
    /// The same twelve-slot scheme, backed by the file's lists.
    /// </summary>
    [MenuHandler(Names = new string[] { "list_1", "list_2", "list_3", "list_4", "list_5", "list_6", "list_7", "list_8", "list_9", "list_10", "list_11", "list_12" })]
    public class ListButtonRibbonExcel : FilterButtonRibbonButtonExcel
    {
        protected override RibbonFilters GetObjects(ICallContext context)
        {
            return context.File.GetRibbonLists();
        }
    }
}
