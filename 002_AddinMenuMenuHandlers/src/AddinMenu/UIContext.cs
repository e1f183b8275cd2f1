/*
 * Coordinates the add-in's UI around long-running operations. BeginOperation awaits the
 * pre-operation hooks of the HTML menu handlers and records the cancellation source. It then, on
 * the captured SynchronizationContext, registers a message filter, turns off events and screen
 * updating and can show a progress dialog; EndOperation reverses these steps and runs the
 * post-operation hooks. Most UI work is marshalled with Send, which blocks the caller, while
 * InvalidateRibbon uses Post. After SetEnded clears the context, every marshalled call becomes a
 * no-op.
 */
using AddinInterfaces.Interfaces;
using DotNetUtils;
using Microsoft.Office.Core;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ExcelExtensions;

namespace AddinMenu
{
    public class UIContext : IUIContext
    {
        public IResourceManager ResourceManager
        {
            get;
            set;
        }

        public IAddinManager AddinManager
        {
            get;
            set;
        }

        public SynchronizationContext SynchronizationContext
        {
            get;
            set;
        }

        public IMenuManager MenuManager
        {
            get;
            set;
        }

        /// <summary>
        /// Set to true on the caller's thread in BeginOperation and back to false on the UI thread
        /// inside EndOperation.
        /// </summary>
        public bool IsRunningOperation { get; private set; }

        public IRefreshPerformanceTrace PerformanceTrace { get; } = new AddinInterfaces.Models.RefreshPerformanceTrace();

        public Microsoft.Office.Core.IRibbonUI RibbonUI
        {
            get;
            set;
        }

        public Icon AppIcon
        {
            get;
            set;
        }

        /// <summary>
        /// Cancels the source passed to BeginOperation and drops the reference, so a second call
        /// does nothing. Failures such as cancelling a disposed source are logged, not thrown.
        /// </summary>
        public void CancelTasks()
        {
            try
            {
                _cts?.Cancel();
                _cts = null;
            }
            catch (Exception e)
            {
                ExceptionUtils.LogExceptionError(e, "CancelTasks", null);
            }
        }

        /// <summary>
        /// Only a reference; nothing here disposes it, so the caller keeps ownership.
        /// </summary>
        private CancellationTokenSource _cts;

        /// <summary>
        /// Runs synchronously on the UI thread and does nothing when SynchronizationContext is
        /// null, for example after SetEnded.
        /// </summary>
        public void StartMessageFilter(CancellationTokenSource cancellationSource)
        {
            SynchronizationContext?.Send(d =>
            {
                try
                {
                    // _filterHandler is a single slot, so any filter already registered is revoked
                    // before a new one replaces it.
                    SafeCloseMessageFilter();
                    _filterHandler = new MessageFilterHandler(cancellationSource);
                    _filterHandler.Register();

                }
                catch (Exception e)
                {
                    ExceptionUtils.LogExceptionError(e,  "StartMessageFilter message filter handler", null);
                }
            }, null);
        }

        public void StopMessageFilter()
        {
            SynchronizationContext?.Send(d =>
            {
                try
                {
                    SafeCloseMessageFilter();
                }
                catch (Exception e)
                {
                    ExceptionUtils.LogExceptionError(e, "StopMessageFilter message filter handler", null);
                }
            }, null);
        }

        /// <summary>
        /// Hooks are awaited before IsRunningOperation is set, so handlers still see the previous
        /// state while they run.
        /// </summary>
        public async Task BeginOperation(bool showDialog = true, bool showCancelDialogButton = false, CancellationTokenSource cancellationSource = null,
            string dialogText = null, bool enableScreenUpdating = false, ICallContext callContext = null)
        {
            await OnBeforeUIOperation(callContext);

            IsRunningOperation = true;
            _cts = cancellationSource;
            SynchronizationContext?.Send(d =>
            {
                try
                {
                    // Pumps pending window messages before the filter and dialog are set up.
                    DoEvents();
                    LogHelper.Debug("BeginOperation");
                    try
                    {
                        SafeCloseMessageFilter();
                        _filterHandler = new MessageFilterHandler(cancellationSource);
                        _filterHandler.Register();
                    }
                    catch (Exception e)
                    {
                        ExceptionUtils.LogExceptionError(e, "BeginOperation message filter handler", null);
                    }
                    // Asks the ribbon to re-query its controls now that an operation is running.
                    RibbonUI.Invalidate();
                    var context = AddinManager.CurrentContext();
                    // With no current context, events and screen updating are left as they are.
                    context?.EnableEvents(false);
                    context?.EnableScreenUpdating(enableScreenUpdating);
                    // Closes any dialog left over from an earlier operation, because
                    // _progressDialog holds only one dialog.
                    SafeCloseDialog();
                    if (showDialog)
                    {
                        _progressDialog = new GenericDialog()
                        {
                            DialogCaption = this.ResourceManager.GetString("AppTitle"),
                            DialogText = dialogText.IsNullOrWhiteSpace() ? ResourceManager.GetString("LoadingData") : dialogText,
                            ShowCancelButton = showCancelDialogButton,
                            CancellationSource = cancellationSource,
                            AppParentWindow = context.ActiveWin32Window()
                        };
                        _progressDialog.Show(_progressDialog.AppParentWindow);
                    }
                }
                catch (Exception e)
                {
                    ExceptionUtils.LogExceptionError(e, "BeginOperation", null);
                }
            }, null);
        }


        private GenericDialog _progressDialog;
        /// <summary>
        /// Events and screen updating are always turned back on, whatever value was passed to
        /// BeginOperation.
        /// </summary>
        public void EndOperation()
        {
            SynchronizationContext?.Send(d =>
            {
                try
                {
                    DoEvents();
                    IsRunningOperation = false;
                    SafeCloseDialog();
                    SafeCloseMessageFilter();
                    var context = AddinManager.CurrentContext();
                    context?.EnableEvents(true);
                    context?.EnableScreenUpdating(true);
                    // Has its own catch so that an Invalidate failure is logged under its own
                    // label.
                    try
                    {
                        RibbonUI.Invalidate();
                    }
                    catch (Exception ex)
                    {
                        ExceptionUtils.LogExceptionError(ex, "EndOperation->Invalidate", null);
                    }
                }
                catch (Exception ex)
                {
                    ExceptionUtils.LogExceptionError(ex, "EndOperation", null);
                }
                finally
                {
                    // Runs in finally, so the post-operation hooks fire even when the cleanup
                    // above threw.
                    OnAfterUIOperation();
                    DoEvents();
                }
            }, null);
        }

        /// <summary>
        /// The finally block clears the slot even if Revoke throws, so the next registration starts
        /// from an empty slot.
        /// </summary>
        private void SafeCloseMessageFilter()
        {
            try
            {
                _filterHandler?.Revoke();
            }
            catch (Exception e)
            {
                ExceptionUtils.LogExceptionError(e, "Close message filter handler", null);
            }
            finally
            {
                _filterHandler = null;
            }
        }


        /// <summary>
        /// Post queues the ribbon refresh without blocking, so background threads can call this.
        /// </summary>
        public void InvalidateRibbon()
        {
            try
            {
                if (this.SynchronizationContext == null)
                {
                    return;
                }
                this.SynchronizationContext.Post(d =>
                {
                    try
                    {
                        // Checked inside the callback because SetEnded may run between the Post
                        // and its execution.
                        if (_isEnded) return;
                        RibbonUI.Invalidate();
                    }
                    catch (Exception e)
                    {
                        ExceptionUtils.LogExceptionError(e, "SynchronizationContext->InvalidateRibbon", null);
                    }
                }, null);
            }
            catch (Exception e)
            {
                ExceptionUtils.LogExceptionError(e, "InvalidateRibbon", null);
            }
        }

        /// <summary>
        /// Blocks until the label is updated. Nothing happens when no dialog is open, and any
        /// errors are swallowed.
        /// </summary>
        public void SetLabelText(string str)
        {
            SynchronizationContext?.Send(d =>
            {
                try
                {
                    if (_isEnded) return;
                    _progressDialog?.SetLabelText(str);
                }
                catch
                {
                    // ignored
                }
            }, null);
        }

        /// <summary>
        /// Closes the dialog without triggering cancellation, disposes it and clears the field.
        /// Errors inside the callback are swallowed, and only a failure of Send itself is logged.
        /// </summary>
        private void SafeCloseDialog()
        {
            try
            {
                SynchronizationContext?.Send(d =>
                {
                    try
                    {
                        if (_progressDialog != null)
                        {
                            _progressDialog.CloseWithoutCancel();
                            _progressDialog.Dispose();
                            _progressDialog = null;
                        }
                    }
                    catch
                    {
                    }
                }, null);
            }
            catch (Exception e)
            {
                ExceptionUtils.LogExceptionWarn(e, "SafeCloseDialog", null);
            }
        }

        /// <summary>
        /// Processes queued Windows Forms messages on the current thread. Failures are logged as
        /// warnings.
        /// </summary>
        public void DoEvents()
        {
            try
            {
                Application.DoEvents();
            }
            catch (Exception e)
            {
                ExceptionUtils.LogExceptionWarn(e, "DoEvents", null);
            }
        }

        /// <summary>
        /// The flag is set first so that callbacks already posted see it. Clearing the context then
        /// turns every later Send into a no-op and makes InvalidateRibbon return early.
        /// </summary>
        public void SetEnded()
        {
            _isEnded = true;
            try
            {
                SynchronizationContext = null;
            }
            catch (Exception e)
            {
                ExceptionUtils.LogExceptionWarn(e, "SetEnded->SynchronizationContext", null);
            }
        }

        private bool _isEnded = false;

        /// <summary>
        /// Called directly on RibbonUI from the caller's thread, without marshalling.
        /// </summary>
        public void ActivateTab(string tabId)
        {
            RibbonUI.ActivateTab(tabId);
        }

        private MessageFilterHandler _filterHandler;

        /// <summary>
        /// Selects only the handlers that implement IHtmlMenuHandler and awaits them one at a time,
        /// in the order GetAllHandlers returns them. It is skipped when MenuManager is null.
        /// </summary>
        private async Task OnBeforeUIOperation(ICallContext context = null)
        {
            if (MenuManager == null) return;
            IEnumerable<IHtmlMenuHandler> htmlMenuHandlers = MenuManager.GetAllHandlers().Where(mh => mh is IHtmlMenuHandler).Cast<IHtmlMenuHandler>();
            foreach (var handler in htmlMenuHandlers)
            {
                await handler.OnBeforeUIOperation(context);
            }
        }

        /// <summary>
        /// Runs synchronously on the UI thread, since EndOperation calls it inside its Send
        /// callback.
        /// </summary>
        private void OnAfterUIOperation()
        {
            if (MenuManager == null) return;
            IEnumerable<IHtmlMenuHandler> htmlMenuHandlers = MenuManager.GetAllHandlers().Where(mh => mh is IHtmlMenuHandler).Cast<IHtmlMenuHandler>();
            foreach (var handler in htmlMenuHandlers)
            {
                handler.OnAfterUIOperation();
            }
        }
    }
}
