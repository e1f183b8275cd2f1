using System.Drawing;
using System.Threading.Tasks;
using AddinInterfaces.Models;

namespace AddinInterfaces.Interfaces
{
    /// <summary>
    /// A ribbon command: the menu manager finds it by its [MenuHandler] names, hands it its
    /// dependencies, and sends it the ribbon callbacks of those control ids.
    /// </summary>
    public interface IMenuHandler
    {
        IAddinManager AddinManager { get; set; }
        ControlObjects Ctrl { get; set; }
        IRangeUserSelection RangeUserSelection { get; set; }
        bool LockUI { get; }
        void Init();
        void End();
        bool BeforeDo(ICallContext context);
        Task Do(ICallContext context);
        void AfterDo(ICallContext context);
        Task OnCheckBoxDo(ICallContext context, bool val);
        bool GetCheckBoxPressed(ICallContext context);
        string GetLabel(ICallContext context);
        string GetToolTip(ICallContext context);
        bool IsEnabled(ICallContext context);
        bool IsVisible(ICallContext context);
        bool IsLoggedOutVisible(ICallContext context);
        Bitmap GetBitmap(ICallContext context);
    }
}
