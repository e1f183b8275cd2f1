using AddinAPI;
using AddinInterfaces.Interfaces;
using System.Drawing;
using System.Threading.Tasks;

namespace AddinMenu.MenuHandlers.Publish
{
    /// <summary>
    /// Menu of publishing to dashboards, cycle files and inputs; opening it is its only action.
    /// </summary>
    [MenuHandler(Names = new[] { "publish_objects_menu" })]
    public class PublishObjectsMenu : MenuHandlerBase
    {
        public override async Task Do(ICallContext context)
        {
        }

        public override Bitmap GetBitmap(ICallContext context)
        {
            return Properties.Resources.Upload_48x48;
        }

        public override string GetLabel(ICallContext context)
        {
            return Ctrl.RM.GetString("PublishButton");
        }

        public override bool IsVisible(ICallContext context)
        {
            return IsVisibleByRole();
        }
    }
}
