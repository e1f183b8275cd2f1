/*
 * Menu handler for the ribbon's reports menu that supplies only its icon, its localized label and
 * its visibility. Do is empty, so activating the menu itself runs no action, and visibility comes
 * from IsVisibleByRole without looking at the call context.
 */
using AddinAPI;
using AddinInterfaces.Interfaces;
using System.Drawing;
using System.Threading.Tasks;

namespace AddinMenu.MenuHandlers.Reports
{
    /// <summary>
    /// The ribbon's reports menu (global filters, cleaning names and reports); no action.
    /// </summary>
    [MenuHandler(Names = new[] { "report_ribbon" })]
    public class ReportRoot : ReportBase
    {
        public override async Task Do(ICallContext context)
        {
        }

        public override Bitmap GetBitmap(ICallContext context)
        {
            return Properties.Resources.ReportBuilder_48x48;
        }

        public override string GetLabel(ICallContext context)
        {
            return Ctrl.RM.GetString("ReportButton");
        }

        public override bool IsVisible(ICallContext context)
        {
            return IsVisibleByRole();
        }
    }
}
