/*
 * Supplies the label, icon and visibility of the tables ribbon and menu entries. Do performs
 * nothing when invoked.
 */
using AddinAPI;
using AddinInterfaces.Interfaces;
using System.Drawing;
using System.Threading.Tasks;

namespace AddinMenu.MenuHandlers.Reports.Tables
{
    [MenuHandler(Names = new[] { "table_ribbon", "table_menu", "table_table_menu" })]
    public class TablesRoot : ReportBase
    {
        public override async Task Do(ICallContext context)
        {
                        
        }

        public override Bitmap GetBitmap(ICallContext context)
        {
            // When IsVisibleByRole is true this returns the tables icon; otherwise it returns the
            // data-tables connect icon.
            if (IsVisibleByRole())
                return Properties.Resources.Tables_48x48;

            return Properties.Resources.DataTables_connect_44x44;
        }

        public override string GetLabel(ICallContext context)
        {
            return Ctrl.RM.GetString("TablesButton");
        }

        public override bool IsVisible(ICallContext context)
        {
            // Visible only when Ctrl.WP reports new-functions mode for this context.
            return Ctrl.WP.IsNewFunctionsMode(context);
        }
    }
}
