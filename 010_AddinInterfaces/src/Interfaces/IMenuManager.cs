/*
 * Routes ribbon callbacks (click, checkbox, label, tooltip, enabled, visible, image) to
 * IMenuHandler instances. The handlers come from the assemblies passed to BuildMenuHandlers.
 * GetAllHandlers lists them, and TryGetHandler looks one up by command string.
 */
using System.Drawing;
using System.Reflection;
using System.Threading.Tasks;
using AddinInterfaces.Models;
using Microsoft.Office.Core;

namespace AddinInterfaces.Interfaces
{
    /// <summary>
    /// Sends the ribbon's callbacks to the menu handlers found in the add-in's assemblies.
    /// </summary>
    public interface IMenuManager
    {
        IAddinManager AddinManager { get; set; }
        ControlObjects Ctrl { get; set; }
        Task OnRibbonClick(IRibbonControl control);
        System.Collections.Generic.IEnumerable<IMenuHandler> GetAllHandlers();
        IMenuHandler TryGetHandler(string command);
        Task OnCheckBoxDo(IRibbonControl control, bool val);
        bool OnRibbonCheckBoxGetPressed(IRibbonControl control);
        string OnRibbonGetLabel(IRibbonControl control);
        string OnRibbonGetTooltip(IRibbonControl control);
        bool OnRibbonEnabled(IRibbonControl control);
        bool OnRibbonVisible(IRibbonControl control);
        Bitmap OnRibbonGetImage(IRibbonControl control);
        void BuildMenuHandlers(Assembly[] assemblies);
        void End();
        /// <summary>
        /// Builds an ICallContext from a host document that is passed as a plain object.
        /// </summary>
        ICallContext CallingContextFromDocument(object document);
    }
}
