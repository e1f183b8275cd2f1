/*
 * Menu handler registered as "group_info" that shows an info button; Do does nothing, so the
 * handler only supplies the image, the label and the enabled and visible state for the current
 * file.
 */
using System.Drawing;
using System.Threading.Tasks;
using AddinAPI;
using AddinInterfaces.Interfaces;
using AddinMenu.Properties;
using DotNetUtils;

namespace AddinMenu.MenuHandlers
{
    [MenuHandlerAttribute(Names = new[] { "group_info" })]
    public class PermissionRoot : MenuHandlerBase
    {
        public override async Task Do(ICallContext context)
        {
        }

        public override Bitmap GetBitmap(ICallContext context)
        {
            return Resources.Info_32x32;
        }

        public override string GetLabel(ICallContext context)
        {
            return Ctrl.RM.GetString("InfoButton");
        }

        public override bool IsEnabled(ICallContext context)
        {
            return IsValidFileAndNotLoading(context).Result;
        }

        public override bool IsVisible(ICallContext context)
        {
            // The role check runs first, and the versioned-file and loading checks are evaluated
            // only when it passes.
            if (!IsVisibleByRole())
            {
                return false;
            }

            return IsCurrentFileVersioned(context) && IsValidFileAndNotLoading(context).Result;
        }
    }
}
