/*
 * Ribbon group for the analysis entries; its click does nothing, and it always shows the 48-pixel
 * icon. It is visible only when the user's role allows it and the running app has a non-blank
 * file.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using AddinAPI;
using AddinInterfaces.Interfaces;
using AddinMenu.Properties;
using DotNetUtils;

namespace AddinMenu.MenuHandlers.Analysis
{
    [MenuHandler(Names = new[] { "analysis_group_ribbon" })]
    public class AnalysisGroup : MenuHandlerBase
    {
        public override async Task Do(ICallContext context)
        {
        }

        public override Bitmap GetBitmap(ICallContext context)
        {
            return Resources.Analysis_48x48;
        }

        public override string GetLabel(ICallContext context)
        {
            return Ctrl.RM.GetString("AnalysisGroupRibbon");
        }

        public override bool IsVisible(ICallContext context)
        {
            // Any exception during the check is logged and the group is hidden rather than letting
            // the error propagate.
            try
            {
                if (!IsVisibleByRole())
                    return false;

                return context.RunningApp != null && !context.RunningApp.File.IsNullOrWhiteSpace();
            }
            catch (Exception ex)
            {
                ex.LogExceptionError("AnalysisGroup->IsVisible");
            }

            return false;
        }
    }
}
