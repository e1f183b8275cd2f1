using AddinAPI;
using AddinInterfaces.Interfaces;
using AddinMenu.Properties;
using System.Drawing;
using System.Threading.Tasks;

namespace AddinMenu.MenuHandlers
{
    /// <summary>
    /// Excel's ribbon group of login, account and options; it has no getVisible, so only its label and icon count.
    /// </summary>
    [MenuHandler(Names = new[] { "user_info" })]
    public class UserInfoRoot : MenuHandlerBase
    {
        public override async Task Do(ICallContext context)
        {
        }

        public override Bitmap GetBitmap(ICallContext context)
        {
            return Resources.User_48x48;
        }

        public override string GetLabel(ICallContext context)
        {
            return Ctrl.RM.GetString("UserInfo");
        }
    }
}
