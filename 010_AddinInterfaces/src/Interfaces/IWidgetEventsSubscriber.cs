/*
 * Subscriber side of widget events: delete, add, edit, drawing, and the data refreshes of
 * functions reports and tables. The add, edit and both delete events share WidgetChangedDelegate.
 */
namespace AddinInterfaces.Interfaces
{
    public interface IWidgetEventsSubscriber
    {
        event WidgetChangedDelegate BeforeWidgetDelete;
        event WidgetChangedDelegate AfterWidgetDelete;
        event WidgetChangedDelegate WidgetAdded;
        event WidgetChangedDelegate WidgetEdited;
        event WidgetDrawDelegate BeforeWidgetDraw;
        event WidgetDrawDelegate AfterWidgetDraw;
        event WidgetsRefreshDelegate BeforeFunctionsReportsDataRefresh;
        event WidgetsRefreshDelegate AfterFunctionsReportsDataRefresh;
        event WidgetsRefreshDelegate BeforeTablesDataRefresh;
        event WidgetsRefreshDelegate AfterTablesDataRefresh;
    }
}
