/*
 * Delegate type for a callback that maps the current widget collection to a single Widget.
 */
using AddinInterfaces.Models.Widgets;

namespace AddinAPI.CommonTasks
{

    public delegate Widget NeedWidget(Widgets currentWidgets);
}
