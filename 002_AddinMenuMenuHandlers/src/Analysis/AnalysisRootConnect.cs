using System.Drawing;
using System.Threading.Tasks;
using AddinAPI;
using AddinInterfaces.Interfaces;

namespace AddinMenu.MenuHandlers.Analysis
{
    /// <summary>
    /// Ribbon group of get-data and drill-down for Connect users; no action and no icon.
    /// </summary>
    [MenuHandler(Names = new[] { "analysis_root_connect" })]
    public class AnalysisRootConnect : MenuHandlerBase
    {
        public override async Task Do(ICallContext context)
        {
        }

        public override Bitmap GetBitmap(ICallContext context)
        {
            return null;
        }

        public override string GetLabel(ICallContext context)
        {
            return Ctrl.RM.GetString("AnalysisRoot");
        }

        public override bool IsVisible(ICallContext context)
        {
            return !IsVisibleByRole();
        }
    }
}
