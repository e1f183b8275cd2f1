using AddinAPI;
using AddinInterfaces.Interfaces;
using AddinMenu.Properties;
using System.Drawing;
using System.Threading.Tasks;

namespace AddinMenu.MenuHandlers
{
    /// <summary>
    /// Ribbon group of the report builder, functions and tables (Excel) or widgets (PowerPoint); no action.
    /// </summary>
    [MenuHandler(Names = new[] { "group_data" })]
    public class DataGroup : MenuHandlerBase
    {
        public override async Task Do(ICallContext context)
        {
        }

        public override Bitmap GetBitmap(ICallContext context)
        {
            return Resources.DataRoot_32x32;
        }

        public override string GetLabel(ICallContext context)
        {
            return Ctrl.RM.GetString("DataButton");
        }

        public override bool IsVisible(ICallContext context)
        {
            return IsVisibleByRole();
        }
    }
}
