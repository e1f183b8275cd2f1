/*
 * Routes Office ribbon callbacks to IMenuHandler objects found by reflection, keyed by the ribbon
 * control Id. BuildMenuHandlers fills the map from the given assemblies and injects AddinManager,
 * Ctrl and RangeUserSelection into each handler, so those properties must be set before it runs.
 * Each callback then builds a call context through the abstract CurrentCallingContext, asks the
 * matching handler, and disposes the context's Cts when done; Ids without a handler get a neutral
 * default. Subclasses supply the context and decide whether BeforeDo runs.
 */
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using Talvezo.DotNet.Utils;
using Talvezo.DotNet.WinUtils;
using Microsoft.Office.Core;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using LogHelper = Talvezo.DotNet.Utils.Logging.LogHelper;

namespace AddinManagers.Managers
{
    public abstract class MenuManager : IMenuManager
    {
        public IAddinManager AddinManager { get; set; }
        public ControlObjects Ctrl { get; set; }
        public IRangeUserSelection RangeUserSelection { get; set; }

        /// <summary>
        /// Maps command name to handler; keys use the default case-sensitive comparer, and one
        /// handler may sit under several names.
        /// </summary>
        protected readonly Dictionary<string, IMenuHandler> _menuHandlers = new Dictionary<string, IMenuHandler>();


        public IEnumerable<IMenuHandler> GetAllHandlers()
        {
            // A handler mapped to several commands appears once per command.
            return _menuHandlers.Values;
        }

        public void End()
        {
            // Each handler's End is wrapped separately, so one failure is logged and the remaining
            // handlers still end.
            foreach (var menuHandler in _menuHandlers.Values)
            {
                try
                {
                    menuHandler.End();
                }
                catch (Exception ex)
                {
                    ExceptionUtils.LogExceptionError(ex, "MenuManager->End()");
                }
            }
        }

        public IMenuHandler TryGetHandler(string command)
        {
            if (_menuHandlers.ContainsKey(command))
            {
                return _menuHandlers[command];
            }

            return null;
        }

        public async Task OnRibbonClick(IRibbonControl control)
        {
            // Clicks on controls without a handler are ignored.
            if (!_menuHandlers.ContainsKey(control.Id))
            {
                return;
            }

            var ctn = CurrentCallingContext(control);
            using (ctn.Cts)
            {
                IMenuHandler ctrl = _menuHandlers[control.Id];

                // The lock is raised and the ribbon invalidated before the command starts, and
                // undone in the finally block so a throwing command does not leave the UI locked.
                if (ctrl.LockUI)
                {
                    AddinManager.LockUI = true;
                    AddinManager.UiContext.InvalidateRibbon();
                }

                try
                {
                    // When the subclass supports it, BeforeDo returning false skips Do, but the
                    // finally block still unlocks the UI and calls AfterDo.
                    if (SupportsBeforeDo && !_menuHandlers[control.Id].BeforeDo(ctn))
                    {
                        return;
                    }

                    await _menuHandlers[control.Id].Do(ctn);
                }
                finally
                {
                    if (ctrl.LockUI)
                    {
                        AddinManager.LockUI = false;
                        AddinManager.UiContext.InvalidateRibbon();
                    }

                    // AfterDo runs for every click that reached the try block, whether Do ran, was
                    // skipped or threw.
                    _menuHandlers[control.Id].AfterDo(ctn);
                }
            }
        }

        public async Task OnCheckBoxDo(IRibbonControl control, bool val)
        {
            if (!_menuHandlers.ContainsKey(control.Id))
            {
                return;
            }

            var context = CurrentCallingContext(control);
            using (context.Cts)
            {
                await _menuHandlers[control.Id].OnCheckBoxDo(context, val);
            }
        }

        public bool OnRibbonCheckBoxGetPressed(IRibbonControl control)
        {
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


        public bool OnRibbonEnabled(IRibbonControl control)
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


        public bool OnRibbonVisible(IRibbonControl control)
        {
            if (!_menuHandlers.ContainsKey(control.Id))
            {
                return false;
            }

            var context = CurrentCallingContext(control);
            using (context.Cts)
            {
                IMenuHandler ctrl = _menuHandlers[control.Id];

                // Visibility depends on login state: logged-in users get IsVisible, others get
                // IsLoggedOutVisible.
                return Ctrl.WP.IsLoggedIn() ? ctrl.IsVisible(context) : ctrl.IsLoggedOutVisible(context);
            }
        }


        public Bitmap OnRibbonGetImage(IRibbonControl control)
        {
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


        public void BuildMenuHandlers(Assembly[] assemblies)
        {
            //build Dictionary of known menu handlers
            foreach (var assembly in assemblies)
            {
                try
                {
                    // Only types carrying MenuHandlerAttribute are returned; a failure in one
                    // assembly is logged as a warning and the loop moves on to the next.
                    var handlers = DynamicLoader.GetProviders<IMenuHandler, AddinAPI.MenuHandlerAttribute>(assembly);

                    foreach (IMenuHandler handler in handlers)
                    {
                        AddinAPI.MenuHandlerAttribute customAttribute = handler.GetType().GetCustomAttributes(typeof(AddinAPI.MenuHandlerAttribute), true)
                                                        .FirstOrDefault() as AddinAPI.MenuHandlerAttribute;

                        // Handlers whose attribute has IsForLoad false, or where no attribute is
                        // found, are skipped entirely.
                        if (customAttribute?.IsForLoad == true)
                        {
                            //setup
                            handler.AddinManager = AddinManager;
                            handler.Ctrl = Ctrl;
                            handler.RangeUserSelection = RangeUserSelection;

                            //assign commands
                            foreach (string command in customAttribute.Names)
                            {
                                // If two handlers claim the same command, the one processed last
                                // wins.
                                _menuHandlers[command] = handler;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    ExceptionUtils.LogExceptionWarn(ex, "BuildMenuHandlers");
                }
            }

            // Init runs only after every assembly has been scanned and every handler wired; a
            // handler registered under several command names is initialised once per name.
            foreach (var x in _menuHandlers.Values)
            {
                x.Init();
            }
        }

        /// <summary>
        /// Called by every ribbon callback here; the caller disposes the returned context's Cts
        /// when the callback finishes.
        /// </summary>
        public abstract ICallContext CurrentCallingContext(IRibbonControl control);

        public abstract ICallContext CallingContextFromDocument(object document);

        /// <summary>
        /// When false, OnRibbonClick goes straight to Do without calling BeforeDo.
        /// </summary>
        public abstract bool SupportsBeforeDo { get; }
    }
}
