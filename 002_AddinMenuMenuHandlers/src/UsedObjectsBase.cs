using AddinInterfaces.Interfaces;
using AddinMenu.MenuHandlers.Reports;
using AddinInterfaces.Models.Widgets;
using WidgetViewer;

namespace AddinMenu.MenuHandlers
{
    public abstract class UsedObjectsBase : ReportBase
    {
        protected Widgets GetWidgets(ICallContext context, WidgetSelectorMode mode)
        {
            // For any mode other than functions or screens, null is returned; callers must handle
            // it.
            Widgets widgets = null;
            switch (mode)
            {
                case WidgetSelectorMode.functions:
                    widgets = Ctrl.WP.Widgets.For(context).GetFunctionWidgetsByFileName(context.FilePath, false);
                    // Functions mode merges function widgets with the file's new table widgets
                    // into one list.
                    widgets.AddRange(Ctrl.WP.Widgets.For(context).GetNewTableWidgetsByFileName(context.FilePath));
                    break;
                case WidgetSelectorMode.screens:
                    widgets = Ctrl.WP.Widgets.For(context).GetWidgetsReportsByFileName(context.FilePath);
                    break;
            }

            return widgets;
        }
    }
}
