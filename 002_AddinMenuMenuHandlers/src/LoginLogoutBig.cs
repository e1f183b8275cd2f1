/*
 * Large login/logout button registered as "login_logout_big", reusing LoginLogoutMenuBase's click,
 * icon and label.
 */
using AddinInterfaces.Interfaces;
using AddinMenu.Properties;
using AddinAPI;

namespace AddinMenu.MenuHandlers
{
    [MenuHandler(Names = new[] { "login_logout_big" })]
    public class LoginLogoutBig : LoginLogoutMenuBase
    {
        public override bool IsLoggedOutVisible(ICallContext context)
        {
            return true;
        }

        public override bool IsVisible(ICallContext context)
        {
            // Always false, so visibility here depends on IsLoggedOutVisible alone.
            return false;
        }
    }
}
