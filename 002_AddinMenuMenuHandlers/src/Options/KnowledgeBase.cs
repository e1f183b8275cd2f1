/*
 * Opens a support help page through the shell when its ribbon button is pressed, choosing the page
 * by the user's role.
 */
using System;
using System.Drawing;
using System.Text;
using System.Threading.Tasks;
using AddinInterfaces.Interfaces;
using AddinAPI;
using DotNetUtils;

namespace AddinMenu.MenuHandlers.Options
{
    [MenuHandler(Names = new[] { "knowledge_base_ribbon" })]
    public class KnowledgeBase : MenuHandlerBase
    {
        private const string HelpLink = "https://support.example";
        private const string HelpLinkConnectUser = @"https://support.example/hc/en-us/categories/connect";

        public async override Task Do(ICallContext context)
        {
            LogHelper.Info("Start -> KnowledgeBase");

            try
            {
                // When IsVisibleByRole is true the general support page is used; otherwise the
                // connect-user category page is used.
                string helpLink = IsVisibleByRole() ? HelpLink : HelpLinkConnectUser;

                var retVal = Ctrl.ProcessManager.ShellRun(helpLink, "");
                if (!retVal)
                {
                    // A false result from ShellRun is only logged, and the user sees no message.
                    LogHelper.Error($"RunProcess failed - {helpLink} cannot be open");
                    return;
                }
            }
            catch (Exception e)
            {
                // An exception, unlike a failed launch, is shown to the user as an error alert.
                Ctrl.Alerts.ErrorMessage(e.Message);
            }
        }

        public override Bitmap GetBitmap(ICallContext context)
        {
            return null;
        }

        public override string GetLabel(ICallContext context)
        {
            return Ctrl.RM.GetString("LearnSupportButton");
        }        

        public override bool IsEnabled(ICallContext context)
        {
            return true;
        }

        // The button stays visible when logged out, and IsEnabled returns true, so help can be
        // opened without signing in.
        public override bool IsLoggedOutVisible(ICallContext context)
        {
            return true;
        }
    }
}
