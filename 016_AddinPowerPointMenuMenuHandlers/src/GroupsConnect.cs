using AddinAPI;
using AddinInterfaces.Interfaces;
using AddinMenu.MenuHandlers;
using System.Drawing;
using System.Threading.Tasks;

namespace AddinPowerPointMenu.MenuHandlers
{
    /// <summary>
    /// The ribbon groups shown to Connect users instead of workflow, group_data and group_user_info. They have no
    /// action and no label or icon of their own in the ribbon, only visibility.
    /// </summary>
    public abstract class GroupConnect : MenuHandlerBase
    {
        public override Task Do(ICallContext context)
        {
            return Task.CompletedTask;
        }

        public override Bitmap GetBitmap(ICallContext context)
        {
            return null;
        }

        public override string GetLabel(ICallContext context)
        {
            return null;
        }

        public override bool IsVisible(ICallContext context)
        {
            return !IsVisibleByRole();
        }
    }

    /// <summary>Refresh of all slides, a slide and their insights.</summary>
    [MenuHandler(Names = new[] { "pp_first_group_connect" })]
    public class FirstGroupConnect : GroupConnect
    {
    }

    /// <summary>Import widget, live view and date picker.</summary>
    [MenuHandler(Names = new[] { "pp_second_group_connect" })]
    public class SecondGroupConnect : GroupConnect
    {
    }

    /// <summary>Global filters.</summary>
    [MenuHandler(Names = new[] { "pp_third_group_connect" })]
    public class ThirdGroupConnect : GroupConnect
    {
    }

    /// <summary>Login, account and settings: its login button is there for a logged-out user too.</summary>
    [MenuHandler(Names = new[] { "pp_fourth_group_connect" })]
    public class FourthGroupConnect : GroupConnect
    {
        public override bool IsLoggedOutVisible(ICallContext context)
        {
            return !IsVisibleByRole();
        }
    }
}
