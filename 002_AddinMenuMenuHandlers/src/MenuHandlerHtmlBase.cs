/*
 * Forwards the before and after UI-operation hooks from a menu handler to the HTML control in its
 * pane. Both hooks find the control through a call context and do nothing if there is no HTML
 * control or it is hidden.
 */
using AddinInterfaces.Interfaces;
using AddinUI;
using System.Threading.Tasks;

namespace AddinMenu.MenuHandlers
{
    public abstract class MenuHandlerHtmlBase : MenuPaneBase, IHtmlMenuHandler
    {
        public async Task OnBeforeUIOperation(ICallContext callContext = null)
        {
            var currentContext = callContext ?? CurrentContext();
            var control = GetControl(currentContext);

            if (control != null && control.Visible)
            {
                // Passes on the caller's argument, which may be null, rather than the context used
                // for the lookup.
                await control.OnBeforeUIOperation(callContext);
            }
        }

        public void OnAfterUIOperation()
        {
            var currentContext = CurrentContext();
            var control = GetControl(currentContext);

            if (control != null && control.Visible)
            {
                control.OnAfterUIOperation();
            }
              
        }

        protected PaneHtmlBaseUserControl GetControl(ICallContext context)
        {
            // The as cast yields null when the pane holds some other kind of control, so the hooks
            // skip it.
            return GetTaskPaneUserControl(context) as PaneHtmlBaseUserControl;
        }
    }
}
