/*
 * Registers the group_budget_view menu entry labelled Budget, shown without an icon.
 */
using AddinInterfaces.Interfaces;
using AddinAPI;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace AddinMenu.MenuHandlers.Reports.Functions
{
    [MenuHandler(Names = new[] { "group_budget_view" })]
    public class BudgetGroup : MenuHandlerBase
    {
        public async override Task Do(ICallContext context)
        {
        }

        public override Bitmap GetBitmap(ICallContext context)
            => null;
        public override string GetLabel(ICallContext context)
            => "Budget";
        // Visibility comes only from the base class role check.
        public override bool IsVisible(ICallContext context)
            => IsVisibleByRole();
    }
}
