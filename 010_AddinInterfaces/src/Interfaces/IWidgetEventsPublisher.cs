/*
 * Raises widget events, each with the call context: before and after delete, edit, add, before and
 * after drawing, and before and after data refreshes of functions and of tables.
 * EnableWidgetEvents is a settable switch on the publisher.
 */
using AddinInterfaces.Models.Widgets;

namespace AddinInterfaces.Interfaces
{
    public interface IWidgetEventsPublisher
    {
        bool EnableWidgetEvents { get; set; }
        void RaiseWidgetBeforeDelete(ICallContext context, Widget widget);
        void RaiseWidgetAfterDelete(ICallContext context, Widget widget);
        void RaiseWidgetEdited(ICallContext context, Widget widget);
        void RaiseWidgetAdded(ICallContext context, Widget widget);
        void RaiseBeforeWidgetDraw(ICallContext context, Widget widget);
        void RaiseAfterWidgetDraw(ICallContext context, Widget widget);
        /// <summary>
        /// The four refresh methods take a Widgets collection, while the others take a single
        /// Widget.
        /// </summary>
        void RaiseBeforeFunctionsDataRefresh(ICallContext context, Widgets functions);
        void RaiseAfterFunctionsDataRefresh(ICallContext context, Widgets functions);
        void RaiseBeforeTablesDataRefresh(ICallContext context, Widgets tables);
        void RaiseAfterTablesDataRefresh(ICallContext context, Widgets tables);
    }
}
