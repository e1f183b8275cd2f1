/*
 * Registers the "external_data_root" name with a handler that is hidden and disabled, so the
 * button never appears or acts.
 */
using AddinAPI;
using AddinInterfaces.Interfaces;
using System.Drawing;
using System.Threading.Tasks;

namespace AddinMenu.MenuHandlers
{
    // This exists so that the corresponding menu button will NOT be added to the UI.
    [MenuHandler(Names = new[] { "external_data_root" }, IsForLoad = false)]
    public class DummyExternalHandler : MenuHandlerBase
    {
        // Intentionally empty, since the button can never be clicked.
        public override async Task Do(ICallContext context)
        {
        }

        public override Bitmap GetBitmap(ICallContext context)
        {
            return null;
        }

        public override string GetLabel(ICallContext context)
        {
            return Ctrl.RM.GetString("ExternalDataButton");
        }

        public override bool IsEnabled(ICallContext context)
        {
            return false;
        }

        public override bool IsVisible(ICallContext context)
        {
            return false;
        }
    }
}
