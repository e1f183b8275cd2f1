/*
 * Small login/logout button registered as "login_logout", hidden while logged out, with its own
 * analytics fallback.
 */
using AddinInterfaces.Interfaces;
using AddinAPI;

namespace AddinMenu.MenuHandlers
{
    [MenuHandler(Names = new[] { "login_logout" })]
    public class LoginLogoutSmall : LoginLogoutMenuBase
    {
        public override bool IsLoggedOutVisible(ICallContext context)
        {
            return false;
        }

        protected override AnalyticsData Analytics(ICallContext context)
        {
            string analyticsString = IsVisibleByRole() ? AnalyticsConstants.ACCOUNT_LOG_OUT_OPEN : AnalyticsConstants.ACCOUNT_LOG_OUT_OPEN_CONNECT;
            // The base result is used when non-null; otherwise an Excel analytics event is built
            // from the role-selected constant.
            return base.Analytics(context) ?? new AnalyticsDataExcel(analyticsString, context);
        }
    }
}
