/*
 * Base for menu handlers that own one task pane keyed by PaneName. It opens, toggles or reveals
 * that pane through the add-in manager, fetches the user control hosted in it, and builds a call
 * context for the current running app. ShowHidePane calls CreateUserControl only when no pane
 * exists yet for the context. Later calls either toggle the pane or force it visible.
 */
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using DotNetUtils;
using Microsoft.Office.Core;
using System;
using System.Windows.Forms;

namespace AddinMenu.MenuHandlers
{
    public abstract class MenuPaneBase : MenuHandlerBase
    {

        protected const string PaneEmptyTitle = " ";

        protected abstract string PaneName { get; }

        // The control the pane shows, made when the pane is first opened.
        protected abstract object CreateUserControl(ICallContext cntx);

        /// <summary>
        /// Defaults to PaneName, so the caption matches the lookup key unless a subclass overrides
        /// it.
        /// </summary>
        protected virtual string PaneTitle
        {
            get
            {
                return PaneName;

            }
        }

        /// <summary>
        /// Returns the pane object, or whatever was already fetched when an exception occurred.
        /// Exceptions are logged and not rethrown, so callers must handle a null result. With
        /// ensureVisible true an existing pane is only shown, never toggled, so repeated calls
        /// cannot hide it.
        /// </summary>
        protected object ShowHidePane(ICallContext cntrx, bool ensureVisible = false)
        {
            object tp = null;
            try
            {         
                tp = Ctrl.AddinManager.GetTaskPane(cntrx, PaneName);
                if (tp == null)
                {
                    //create control and add pane
                    tp = Ctrl.AddinManager.GetOrCreateTaskPane(cntrx, PaneName, PaneTitle, CreateUserControl(cntrx));
                    return tp;
                }
                else
                {
                    if (ensureVisible)
                    {   // The last session in Excel will set the TP to visible 
                        tp = Ctrl.AddinManager.ShowHideIfExist(cntrx, PaneName, true);
                        return tp;
                    }
                    else
                    {
                        tp = Ctrl.AddinManager.ToggleShowHide(cntrx, PaneName);
                        return tp;
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, "ShowHidePane");
                return tp;
            }
        }

        protected UserControl GetTaskPaneUserControl(ICallContext cntrx) => Ctrl.AddinManager.GetTaskPaneUserControl(cntrx, PaneName) as UserControl;

        protected IRunningAppContextArgs CurrentRunningApp => Ctrl.AddinManager.CurrentContext();

        /// <summary>
        /// Each call builds a new context with its own CancellationTokenSource and gets server data
        /// for the running app's file. A null running app passes a null file.
        /// </summary>
        protected CallContext CurrentContext()
        {
            CallContext result = new CallContext(Ctrl.AddinManager.WidgetDataProvider.GetOrCreateServerData(CurrentRunningApp?.File), Ctrl.AddinManager.WidgetDataProvider.UiContext)
            {
                RunningApp = CurrentRunningApp,
                RibbonControl = null,   
                Cts = new System.Threading.CancellationTokenSource()
            };
            return result;
        }
    }
}
