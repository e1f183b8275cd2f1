using AddinAPI;
using AddinInterfaces.Interfaces;
using System.Drawing;
using System.Threading.Tasks;

namespace AddinMenu.MenuHandlers
{
    /// <summary>
    /// Ribbon button that shows whether the connected file is its document's latest version; the
    /// poll turns it to "not latest" once another version of the document is added.
    /// </summary>
    [MenuHandler(Names = new[] { "latest_not_latest", "latest_not_latest_pp" })]
    public class LatestNotLatest : MenuHandlerBase
    {
        public override async Task Do(ICallContext context)
        {
        }

        public override Bitmap GetBitmap(ICallContext context) => null;

        public override string GetLabel(ICallContext context) => !IsCurrentFileValidAndVersioned(context) ? ""
            : Ctrl.RM.GetString(context.File.IsLatestVersion ? "LatestVersionLabel" : "NotLatestVersionLabel");

        public override bool IsVisible(ICallContext context) => IsCurrentFileVersionedAndNotLoading(context);
    }
}
