/*
 * Base class for PowerPoint menu handlers that builds the localized refresh text for a given name.
 */
using AddinInterfaces.Interfaces;
using AddinMenu.MenuHandlers;

namespace AddinPowerPointMenu.MenuHandlers
{
    public abstract class PowerPointBaseMenu : MenuHandlerBase
    {
        protected string LoadingSlideText(string name)
        {
            return string.Format(Ctrl.RM.GetString("RefreshSelectedData"), name);
        }
    }
}
