/*
 * Menu button that opens a fixed course address through the shell when clicked. A launch that
 * reports failure is only logged, while a thrown exception is shown as an error alert. The button
 * is always enabled, has no image, and is visible only when IsVisibleByRole returns false.
 */
using AddinInterfaces.Interfaces;
using AddinMenu.Properties;

using DotNetUtils;

using System;
using System.Drawing;
using System.Threading.Tasks;

namespace AddinMenu.MenuHandlers.Options
{
    [AddinAPI.MenuHandler(Names = new[] { "university_button_connect" })]
    public class UniversityButton : MenuHandlerBase
    {
        private const string Link = "https://learning.example/course/connect";

        public override async Task Do(ICallContext context)
        {
            LogHelper.Info("Start -> UniversityButton");
            try
            {
                // ShellRun signals failure by returning false rather than by throwing, so this
                // branch only logs; exceptions go to the alert below.
                if (!Ctrl.ProcessManager.ShellRun(Link, "", true))
                {
                    LogHelper.Error($"RunProcess failed - {Link} cannot be open");
                }
            }
            catch (Exception ex)
            {
                Ctrl.Alerts.ErrorMessage(ex.Message);
            }
        }

        public override Bitmap? GetBitmap(ICallContext context)
        {
            return null;
        }

        public override string GetLabel(ICallContext context)
        {
            return Ctrl.RM.GetString(nameof(AddinMenu.Properties.Resources.UniversityButton));
        }

        public override bool IsVisible(ICallContext context)
        {
            return !IsVisibleByRole();
        }

        public override bool IsEnabled(ICallContext context)
        {
            return true;
        }
    }
}
