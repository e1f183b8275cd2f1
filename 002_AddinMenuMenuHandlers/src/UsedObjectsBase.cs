/*
 * Defines an abstract report base that collects the widgets tied to the current file according to
 * a selector mode. Subclasses supply GetMissingItems, which compares a requested set of widget
 * names with what the file holds.
 */
using AddinInterfaces.Interfaces;
using AddinMenu.MenuHandlers.Reports;
using AddinInterfaces.Models.Widgets;
using static AddinMenu.MenuHandlers.WidgetViewer;

namespace AddinMenu.MenuHandlers
{
    public abstract class UsedObjectsBase : ReportBase
    {
        /// <summary>The items of <paramref name="widgetsToCheck"/> the workbook does not hold (in <paramref name="widgets"/>, with their control name).</summary>
        protected abstract System.Collections.Generic.IEnumerable<WidgetMissingItem> GetMissingItems(ICallContext context, Widgets widgets,
            System.Collections.Generic.HashSet<string> widgetsToCheck, WidgetSelectorMode mode);

        /// <summary>
        /// Each lookup uses context.FilePath through Ctrl.WP.Widgets.For(context).
        /// </summary>
        protected Widgets GetWidgets(ICallContext context, WidgetSelectorMode mode)
        {
            Widgets widgets = null;
            switch (mode)
            {
                // Functions mode merges function widgets, fetched with false as the second
                // argument, with new-table widgets.
                case WidgetSelectorMode.functions:
                    widgets = Ctrl.WP.Widgets.For(context).GetFunctionWidgetsByFileName(context.FilePath, false);
                    // Appends to the list returned by the previous call, so it needs that call to
                    // return a non-null list.
                    widgets.AddRange(Ctrl.WP.Widgets.For(context).GetNewTableWidgetsByFileName(context.FilePath));
                    break;
                case WidgetSelectorMode.screens:
                    widgets = Ctrl.WP.Widgets.For(context).GetWidgetsReportsByFileName(context.FilePath);
                    break;
            }

            // Returns null for any mode other than functions or screens.
            return widgets;
        }
    }
}
