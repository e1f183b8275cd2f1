using System.Threading.Tasks;
using AddinInterfaces.Interfaces;

namespace AddinMenu
{
    /// <summary>
    /// A menu handler whose pane shows a web view: UIContext asks it to swap the view for a
    /// snapshot before UI work and to restore it after.
    /// </summary>
    public interface IHtmlMenuHandler
    {
        Task OnBeforeUIOperation(ICallContext context = null);

        void OnAfterUIOperation();
    }
}
