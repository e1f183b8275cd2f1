/*
 * PowerPoint login/logout handler registered as "pp_login_logout_connect", extending
 * LoginLogoutSmall. It stays hidden while logged out and overrides how analytics are built.
 */
using AddinInterfaces.Interfaces;
using AddinAPI;

namespace AddinMenu.MenuHandlers
{
    [MenuHandler(Names = new[] { "pp_login_logout_connect" })]
    public class PptLoginLogoutConnect : LoginLogoutSmall
    {
        public override bool IsLoggedOutVisible(ICallContext context)
        {
            return false;
        }

        protected override AnalyticsData Analytics(ICallContext context)
        {
            // IsVisibleByRole() chooses between the two PP account log-out constants.
            string analyticsString = IsVisibleByRole() ? AnalyticsConstants.PP_ACCOUNT_LOG_OUT_OPEN : AnalyticsConstants.PP_ACCOUNT_LOG_OUT_OPEN_CONNECT;
            return base.Analytics(context) ?? new AnalyticsDataExcel(analyticsString, context);
        }
    }
}
