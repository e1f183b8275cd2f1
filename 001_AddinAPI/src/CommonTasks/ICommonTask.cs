/*
 * Contract for a task that runs asynchronously against a call context and reports a boolean, plus
 * a delegate that picks a widget from the current widgets.
 */
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models.Widgets;
using System.Threading.Tasks;

namespace AddinAPI.CommonTasks
{
    public interface ICommonTask
    {
        Task<bool> Run(ICallContext context);
    }
    public delegate Widget NeedWidget(Widgets currentWidgets);
}
