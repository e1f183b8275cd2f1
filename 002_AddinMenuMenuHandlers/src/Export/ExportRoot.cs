/*
 * Two always-visible Export root menu handlers, registered under the names
 * "export_root_menu_connect" and "export_root_menu". Neither does anything when invoked. Both show
 * the full export icon when IsVisibleByRole allows and the connect icon otherwise, and both use
 * the same label resource. They differ only in the tooltip shown when IsValidFileAndNotLoading
 * fails: the connect variant asks the user to connect, while the other shows the disabled-file
 * tooltip. When that check passes, both fall back to the base tooltip.
 */
using AddinInterfaces.Interfaces;
using AddinMenu.MenuHandlers.Reports;
using AddinAPI;
using System.Drawing;
using System.Threading.Tasks;

namespace AddinMenu.MenuHandlers.Export
{
    [MenuHandler(Names = new[] { "export_root_menu_connect" })]
    public class ExportConnectRoot : ReportBase
    {
        public override async Task Do(ICallContext context)
        {
        }

        public override Bitmap GetBitmap(ICallContext context)
        {
            if (this.IsVisibleByRole())
            {
                return Properties.Resources.Export_48x48;
            }

            return Properties.Resources.Export_connect_48x48;
        }

        public override string GetLabel(ICallContext context) {
            return Ctrl.RM.GetString("ReportRoot_Label");
        }

        public override bool IsVisible(ICallContext context) {
            return true;
        }

        public override string GetToolTip(ICallContext context)
        {
            // Reading .Result blocks the calling thread until the asynchronous file and loading
            // check completes.
            if (!this.IsValidFileAndNotLoading(context).Result)
            {
                return Ctrl.RM.GetString("ExportRootConnectTooltip");
            }

            return base.GetToolTip(context);
        }
    }

    [MenuHandler(Names = new[] { "export_root_menu" })]
    public class ExportRoot : ReportBase
    {
        public override async Task Do(ICallContext context)
        {
        }

        public override Bitmap GetBitmap(ICallContext context)
        {
            if (this.IsVisibleByRole())
            {
                return Properties.Resources.Export_48x48;
            }

            return Properties.Resources.Export_connect_48x48;
        }

        public override string GetLabel(ICallContext context) {
            return Ctrl.RM.GetString("ReportRoot_Label");
        }

        public override bool IsVisible(ICallContext context) {
            return true;
        }


        public override string GetToolTip(ICallContext context)
        {
            // This mirrors the connect handler's check, but a failure returns the disabled-file
            // message instead.
            if (!this.IsValidFileAndNotLoading(context).Result)
            {
                return Ctrl.RM.GetString("DisabledFileboxTooltip");
            }

            return base.GetToolTip(context);
        }
    }
}
