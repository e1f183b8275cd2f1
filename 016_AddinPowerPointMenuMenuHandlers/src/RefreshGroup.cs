/*
 * Menu handler registered under the refresh_pp_split_button name whose click does nothing and
 * which supplies no bitmap and an empty label.
 */
#region Usings

using AddinAPI;
using AddinInterfaces.Interfaces;
using AddinMenu.MenuHandlers;
using System.Drawing;
using System.Threading.Tasks;

#endregion

namespace AddinPowerPointMenu.MenuHandlers
{
    [MenuHandler(Names = new[] { "refresh_pp_split_button" })]
    public class RefreshGroup : MenuHandlerBase
    {
        public override Task Do(ICallContext context)
        {
            // Returns an already-completed task, so invoking the entry finishes at once.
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
