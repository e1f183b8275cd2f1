/*
 * A "data_root_connect" menu entry that shows a DataRoot label with no icon and does nothing when
 * run. It is visible only when IsVisibleByRole returns false.
 */
using AddinAPI;
using AddinInterfaces.Interfaces;
using System.Drawing;
using System.Threading.Tasks;

namespace AddinMenu.MenuHandlers
{
    [MenuHandler(Names = new string[] { "data_root_connect" })]
    public class DataRootConnectProduct : MenuHandlerBase
    {
        // This method body is empty, so choosing the entry has no effect.
        public override async Task Do(ICallContext context)
        {

        }

        public override Bitmap GetBitmap(ICallContext context)
        {
            return null;
        }

        public override string GetLabel(ICallContext context)
        {
            return Ctrl.RM.GetString("DataRoot");
        }

        public override bool IsVisible(ICallContext context)
        {
            return !IsVisibleByRole();
        }
    }
}
