/*
 * Menu handler registered as share_group that supplies a label, an icon and role-based visibility;
 * its Do has an empty body.
 */
using AddinAPI;
using AddinInterfaces.Interfaces;
using System.Drawing;

namespace AddinMenu.MenuHandlers.Reports
{
    [MenuHandler(Names = new string[] { "share_group" })]
    public class ShareGroupRoot : MenuHandlerBase
    {
        public override async System.Threading.Tasks.Task Do(ICallContext context)
        {

        }

        public override Bitmap GetBitmap(ICallContext context)
        {
            return Properties.Resources.DataRoot_32x32;
        }

        public override string GetLabel(ICallContext context)
        {
            return Ctrl.RM.GetString("ShareGroup");
        }

        public override bool IsVisible(ICallContext context)
        {
            // Visibility is whatever IsVisibleByRole returns, and no file checks are made here.
            return IsVisibleByRole();
        }
    }
}
