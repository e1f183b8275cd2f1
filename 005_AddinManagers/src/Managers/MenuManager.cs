using System;
using System.Collections.Generic;
using System.Drawing;
using DotNetUtils;
using AddinInterfaces.Interfaces;
using AddinAPI;
using AddinInterfaces.Models;
using Talvezo.DotNet.WinUtils;
using Microsoft.Office.Core;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace AddinManagers.Managers
{
    /// <summary>
    /// Menu manager implementation
    /// </summary>
    public abstract class MenuManager : IMenuManager
    {

        public IAddinManager AddinManager { get; set; }
        /// <summary>
        /// perform the handler's action as a result of onAction 
        /// </summary>
        /// <param name="control"> The actual command </param>
        /// <returns> An awaitable task </returns>
        public async Task OnRibbonClick(IRibbonControl control)
        {
            // Ids with no registered handler are ignored, so unhandled ribbon controls do nothing.
            if (_menuHandlers.ContainsKey(control.Id))
            {
                var ctn = CurrentCallingContext( control);

                // The token source is disposed only after the awaited Do completes, so the handler
                // may use it for the whole command.
                using (ctn.Cts)
                {
                    var handler = _menuHandlers[control.Id];

                    // The UI is locked before BeforeDo runs, so the ribbon is already invalidated
                    // while the handler decides whether to proceed.
                    if (handler.LockUI)
                    {
                        AddinManager.LockUI = true;
                        AddinManager.UiContext.InvalidateRibbon();
                    }

                    try
                    {
                        if (SupportsBeforeDo && !_menuHandlers[control.Id].BeforeDo(ctn))
                        {
                            // Returning here still runs the finally block, so the UI is unlocked
                            // and AfterDo is called even when BeforeDo declines.
                            return;
                        }

                        await _menuHandlers[control.Id].Do(ctn);
                    }
                    finally
                    {
                        // The handler captured above is checked again, so the unlock always
                        // matches the earlier lock.
                        if (handler.LockUI)
                        {
                            AddinManager.LockUI = false;
                            AddinManager.UiContext.InvalidateRibbon();
                        }

                        // AfterDo runs after the unlock and also when BeforeDo or Do throws.
                        _menuHandlers[control.Id].AfterDo(ctn);
                    }
                }
            }
        }


        /// <summary>
        /// perform checkBox action as a result of onAction 
        /// </summary>
        /// <param name="control"> The checkBox control </param>
        /// <param name="val"> The new checkBox state </param>
        /// <returns> An awaitable task </returns>
        public async Task OnCheckBoxDo(IRibbonControl control,bool val)
        {
            if (_menuHandlers.ContainsKey(control.Id))
            {
                var ctn = CurrentCallingContext( control);
                using (ctn.Cts)
                {
                    await _menuHandlers[control.Id].OnCheckBoxDo(ctn, val);
                }
            }
        }

        /// <summary>
        ///  Get if the selected Ribbon checkbox state is pressed from the dictionary 
        /// </summary>
        /// <param name="control"> The selected ribbon control </param>
        /// <returns> true or false </returns>
        public bool OnRibbonCheckBoxGetPressed(IRibbonControl control)
        {
            // Unknown ids report unpressed rather than throwing.
            if (!_menuHandlers.ContainsKey(control.Id))
            {
                return false;
            }
            var context = CurrentCallingContext(control);
            using (context.Cts)
            {
                return _menuHandlers[control.Id].GetCheckBoxPressed(context);
            }
        }

        /// <summary>
        /// Get the ribbon control Label from the dictionary
        /// </summary>
        /// <param name="control"> The selected ribbon control </param>
        /// <returns> The string representing the control label </returns>
        public string OnRibbonGetLabel(IRibbonControl control)
        {
            if (!_menuHandlers.ContainsKey(control.Id))
            {
                return "";
            }
            var context = CurrentCallingContext(control);
            using (context.Cts)
            {
                return _menuHandlers[control.Id].GetLabel(context);
            }
        }

        /// <summary>
        /// Get the ribbon control ToolTip from the dictionary
        /// </summary>
        /// <param name="control"> The selected ribbon control </param>
        /// <returns> The string representing the control tooltip </returns>
        public string OnRibbonGetTooltip(IRibbonControl control)
        {
            if (!_menuHandlers.ContainsKey(control.Id))
            {
                return "";
            }
            var context = CurrentCallingContext(control);
            using (context.Cts)
            {
                return _menuHandlers[control.Id].GetToolTip(context);
            }
        }

        /// <summary>
        /// Check if the Ribbon references a valid control and if it's enabled from the dictionary
        /// </summary>
        /// <param name="control"> The selected ribbon control </param>
        /// <returns> A boolean flag indicating if the control is enabled </returns>
        public bool OnRibbonEnabled(IRibbonControl control)
        {
            // Exceptions are logged and the control is reported as disabled, so one failing
            // handler cannot break the ribbon callback.
            try
            {
                if (!_menuHandlers.ContainsKey(control.Id))
                {
                    return false;
                }
                var context = CurrentCallingContext(control);
                using (context.Cts)
                {
                    return _menuHandlers[control.Id].IsEnabled(context);
                }
            }
            catch (Exception e)
            {
                ExceptionUtils.LogExceptionError(e, "OnRibbonEnabled");
                return false;
            }
        }

        /// <summary>
        /// Check if the Ribbon references a valid control and if it's visible from the dictionary
        /// </summary>
        /// <param name="control"> The selected ribbon control </param>
        /// <returns> A boolean flag indicating if the control is visible </returns>
        public bool OnRibbonVisible(IRibbonControl control)
        {
            // Same policy as OnRibbonEnabled: any failure hides the control.
            try
            {
                if (!_menuHandlers.ContainsKey(control.Id))
                {
                    return false;
                }
                var context = CurrentCallingContext(control);
                using (context.Cts)
                {
                    var handler = _menuHandlers[control.Id];
                    // Logged-out users get a separate visibility rule from each handler.
                    return Ctrl.WP.IsLoggedIn() ? handler.IsVisible(context) : handler.IsLoggedOutVisible(context);
                }
            }
            catch (Exception e)
            {
                ExceptionUtils.LogExceptionError(e, "OnRibbonVisible");
                return false;
            }
        }


        /// <summary>
        /// Get the bitmap to be displayed as an icon
        /// </summary>
        /// <param name="control"> The selected control </param>
        /// <returns> A bitmap that will be displayed as an icon </returns>
        public Bitmap OnRibbonGetImage(IRibbonControl control)
        {
            // A null bitmap means no image for unknown ids.
            if (!_menuHandlers.ContainsKey(control.Id))
            {
                return null;
            }
            var context = CurrentCallingContext(control);
            using (context.Cts)
            {
                return _menuHandlers[control.Id].GetBitmap(context);
            }
        }

        /// Load the menu handlers from the given assemblies, register each under the names of its attribute and initialize them
        public void BuildMenuHandlers(Assembly[] assemblies)
        {
            foreach (var assembly in assemblies)
            {
                try
                {
                    // Each assembly is loaded on its own, so a failure is logged as a warning and
                    // the remaining assemblies are still scanned.
                    var menuHandlers = DynamicLoader.GetProviders<IMenuHandler, MenuHandlerAttribute>(assembly);
                    foreach (var menuHandler in menuHandlers)
                    {
                        var attribute = menuHandler.GetType().GetCustomAttributes(typeof(MenuHandlerAttribute), true)
                            .FirstOrDefault() as MenuHandlerAttribute;

                        // A handler without the attribute, or with IsForLoad not true, is skipped
                        // and never receives its dependencies.
                        if (attribute?.IsForLoad == true)
                        {
                            // Dependencies are assigned before registration, so Init below can
                            // rely on them.
                            menuHandler.AddinManager = AddinManager;
                            menuHandler.Ctrl = Ctrl;
                            menuHandler.RangeUserSelection = RangeUserSelection;
                            foreach (var name in attribute.Names)
                            {
                                // One handler may serve several command names; a name already
                                // taken is overwritten by the handler loaded later.
                                _menuHandlers[name] = menuHandler;
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    ExceptionUtils.LogExceptionWarn(e,"BuildMenuHandlers");
                }
            }

            // Values holds one entry per name, so a handler registered under several names has
            // Init called once per name.
            foreach (var handler in _menuHandlers.Values)
            {
                handler.Init();
            }
        }

        public IEnumerable<IMenuHandler> GetAllHandlers()
        {
            return _menuHandlers.Values;
        }

        /// <summary>
        /// End all the registered menu handlers
        /// </summary>
        public void End()
        {
            // Each End is isolated so one failing handler does not stop the others from ending.
            foreach (var handler in _menuHandlers.Values)
            {
                try
                {
                    handler.End();
                }
                catch (Exception e)
                {
                    ExceptionUtils.LogExceptionError(e,"MenuManager->End()");
                }
            }
        }

        ///<inheritdoc cref="IMenuManager.TryGetHandler(string)" />
        public IMenuHandler TryGetHandler(string command)
        {
            // Null means the command has no handler.
            return _menuHandlers.ContainsKey(command) ? _menuHandlers[command] : null;
        }

        /// <summary>
        /// Each call builds a new context; callers dispose its Cts when done.
        /// </summary>
        public abstract ICallContext CurrentCallingContext(IRibbonControl control);
        public abstract ICallContext CallingContextFromDocument(object document);
        public ControlObjects Ctrl { get; set; }
        public IRangeUserSelection RangeUserSelection { get; set; }
        public abstract bool SupportsBeforeDo { get; }

        protected readonly Dictionary<string, IMenuHandler> _menuHandlers = new Dictionary<string, IMenuHandler>();
    }
}
