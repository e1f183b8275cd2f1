using AddinAPI;
using AddinInterfaces.Interfaces;
using AddinMenu.Properties;
using System.Drawing;
using System.Threading.Tasks;

namespace AddinMenu.MenuHandlers
{
    /// <summary>
    /// Ribbon group of connect, submit and refresh (Excel and PowerPoint); no action, only label, icon and visibility.
    /// </summary>
    [MenuHandler(Names = new[] { "workflow" })]
    public class WorkflowGroup : MenuHandlerBase
    {
        public override async Task Do(ICallContext context)
        {
        }

        public override Bitmap GetBitmap(ICallContext context)
        {
            return Resources.Submit_48x48;
        }

        public override string GetLabel(ICallContext context)
        {
            return Ctrl.RM.GetString("WorkflowButton");
        }

        public override bool IsVisible(ICallContext context)
        {
            return IsVisibleByRole();
        }
    }
}
