/*
 * Ribbon group handler whose Do does nothing. It supplies a 32px icon and a localized label, and
 * shows the group only when the role check passes, a running app has a non-blank file, and that
 * file has at least one ribbon non-list object.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using AddinAPI;
using AddinInterfaces.Interfaces;
using DotNetUtils;
using AddinMenu.Properties;

namespace AddinMenu.MenuHandlers
{
    [MenuHandler(Names = new string[] { "filters_group_ribbon" })]
    public class FiltersGroup : MenuHandlerBase
    {
        public override async Task Do(ICallContext context)
        {
        }

        public override Bitmap GetBitmap(ICallContext context)
        {
            return Resources.FiltersRoot_32px;
        }

        public override string GetLabel(ICallContext context)
        {
            return Ctrl.RM.GetString("FiltersGroup");
        }

        public override bool IsVisible(ICallContext context)
        {
            try
            {
                // The role check comes first, so users who may not see the group never reach the
                // file lookups.
                if (!IsVisibleByRole())
                {
                    return false;
                }

                return context.RunningApp != null &&
                       !context.RunningApp.File.IsNullOrWhiteSpace() &&
                       context.File.GetRibbonNonListObjects().Count > 0; //only for reports
            }
            catch (Exception e)
            {
                // Any exception while probing the running app or the file is logged, and the group
                // falls through to the hidden result below.
                e.LogExceptionError($"{nameof(FiltersGroup)}->{nameof(IsVisible)}");
            }

            return false;
        }
    }
}
