/*
 * Registers LoginLogoutBig's behaviour under a second name, unchanged.
 */
using AddinAPI;

namespace AddinMenu.MenuHandlers
{
    [MenuHandler(Names = new[] { "pp_login_logout_big_connect" })]
    public class LoginLogoutBigConnect : LoginLogoutBig
    {
    }
}
