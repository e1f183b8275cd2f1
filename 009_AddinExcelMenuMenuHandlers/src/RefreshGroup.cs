/*
 * Handler for the refresh split button control itself: a click completes at once without doing
 * anything, and it returns no icon and an empty label.
 */
using AddinAPI;
using AddinInterfaces.Interfaces;
using AddinMenu.MenuHandlers;
using System.Drawing;
using System.Threading.Tasks;

namespace AddinExcelMenu.MenuHandlers
{
    [MenuHandler(Names = new string[] { "refresh_split_button" })]
    public class RefreshGroup : MenuHandlerBase
    {
        public override Task Do(ICallContext context)
        {
            return Task.CompletedTask;
        }
        public override Bitmap GetBitmap(ICallContext context)
        {
            return null;
        }
        public override string GetLabel(ICallContext context)
        {
            return string.Empty;
        }
    }
}
