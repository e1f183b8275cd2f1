/*
 * COM-visible pane control that hosts an AddinWebView2 browser, with a PictureBox that can take
 * its place. Before a UI operation, an active pane captures the browser view as a Bitmap, shows it
 * in the picture box and hides the browser. After the operation, or when the control becomes
 * visible, it disposes that bitmap and shows the live browser again. _isActivatedControl records
 * which of the two is showing, so each hook acts once per switch. InitializeAsync starts the
 * browser and subscribes to its load and user-operation events. Calls into the browser go through
 * SafeBeginInvoke.
 */
using AddinAPI;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinUI;
using AddinUI.WebFormModels;
using DotNetUtils;
using Talvezo.DotNet.WinUtils.WinForms;
using Microsoft.Web.WebView2.Core;
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace AddinMenu.MenuHandlers
{
    [ComVisible(true)]
    public partial class PaneHtmlBaseUserControl : PaneBaseUserControl, IHtmlDialog, IHtmlMenuHandler
    {
        public AddinWebView2 WebView2 { get; set; }
        protected PictureBox StaticPictureBox { get; set; }

        /// <summary>
        /// True while the live browser is showing. False at start, while the snapshot is showing,
        /// or just after the control becomes visible.
        /// </summary>
        protected bool _isActivatedControl = false;

        public virtual object GetModel()
        {
            return null;
        }

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            if (Visible)
            {
                // Clears the flag so OnAfterUIOperation switches back to the live browser each
                // time the pane reappears.
                _isActivatedControl = false;
                OnAfterUIOperation();
            }
        }

        protected async Task<Bitmap> GetHtmlViewAsync()
        {
            try
            {
                // GetView returns the view as a Base64 string. A null result skips the swap and
                // leaves the browser showing.
                var imageStr = await WebView2.GetView();
                if (imageStr == null) return null;

                Bitmap bm;
                using (var ms = new MemoryStream(Convert.FromBase64String(imageStr)))
                using (var streamImage = Image.FromStream(ms))
                {
                    // Copies into a new Bitmap so the image stays usable after the stream and the
                    // decoded image are disposed.
                    bm = new Bitmap(streamImage);
                }
                return bm;
            }
            catch (Exception e)
            {
                // A decode or capture failure is logged and returns null, so the browser stays
                // visible.
                ExceptionUtils.LogExceptionError(e, "[" + this.GetType().Name + "][" + nameof(GetHtmlViewAsync) + "]");
                return null;
            }
        }

        protected virtual void UpdateOnAppEventSource(ApplicationEvents appEventSource)
        {
        }

        public virtual async Task OnBeforeUIOperation(ICallContext context = null)
        {
            if (_isActivatedControl)
            {
                // Keeps the previous image so it is disposed only after the new snapshot has
                // replaced it.
                var oldImage = StaticPictureBox.Image;
                var img = await GetHtmlViewAsync();

                if (img != null)
                {
                    StaticPictureBox.Size = img.Size;
                    StaticPictureBox.Image = img;
                    //Important - must dispose the old bitmap
                    oldImage?.Dispose();
                    WebView2.Visible = false;
                    StaticPictureBox.Visible = true;
                    StaticPictureBox.BringToFront();
                }

                // The flag clears even when no snapshot was taken, so the next OnAfterUIOperation
                // still restores the browser.
                _isActivatedControl = false;
            }
        }

        public virtual void OnAfterUIOperation()
        {
            if (!_isActivatedControl)
            {
                // Releases the snapshot taken by OnBeforeUIOperation, if there is one, before
                // clearing the reference.
                StaticPictureBox.Image?.Dispose();
                StaticPictureBox.Image = null;
                WebView2.Visible = true;
                StaticPictureBox.Visible = false;
                StaticPictureBox.BringToFront();

                _isActivatedControl = true;
            }
        }

        public virtual void AfterLoading()
        {
        }

        void AddinWebView2LoadCompleted()
        {
            // ContentLoaded is queued through SafeBeginInvoke instead of running inside the event
            // call.
            SafeBeginInvoke(ContentLoaded);
        }

        void OnWebView2UserOperation(WebToWindowsUserOperation data)
        {
            SafeBeginInvoke(async () =>
            {
                await OnUserOperation(data);
                // The end notification fires only after OnUserOperation's task completes, and is
                // skipped if that task throws.
                WebView2.AddinWebView2UserOperationEnded?.Invoke(data);
            });
        }
        /// <summary>
        ///     for Debugging
        ///     lateinit visual studio -> attach to process -> msedgewebview2
        /// </summary>
        public async Task InitializeAsync(bool connectControl = true)
        {
            // With connectControl false the browser is not initialized here, but the event
            // handlers are still attached.
            if (connectControl)
            {
                // The browser cache lives in an edge_cache folder under the app storage path.
                var edgecachePath = Path.Combine(Ctrl.AppContext.AppStoragePath, "edge_cache");

                await WebView2.InitializeAsync(edgecachePath, GetSource(), Ctrl.AddinManager.AppContext.ConfigSettings.WebView2DebuggingPort);
            }
            WebView2.AddinWebView2LoadCompleted += AddinWebView2LoadCompleted;
            WebView2.AddinWebView2UserOperation += OnWebView2UserOperation;
        }

        public void SetHtmlSource()
        {
            WebView2.SetSource(GetSource());
        }

        /// <summary>
        /// Empty by default. Subclasses return the page to load.
        /// </summary>
        public virtual string GetSource() => "";

        protected virtual void ContentLoaded()
        {
            // Runs after the page has loaded and sends GetModel's result, null by default, to the
            // page.
            LoadData(GetModel());
        }

        public void LoadData(object data)
        {
            try
            {
                SafeBeginInvoke(() => WebView2.SendLoadDataToWeb(data));
            }
            catch (Exception e)
            {
                ExceptionUtils.LogExceptionError(e, GetType().Name + " -> LoadData");
            }
        }

        public virtual void EnableDisable(WindowsToWebEnableDisableData data)
        {
            try
            {
                SafeBeginInvoke(() => WebView2.EnableDisable(data));
            }
            catch (Exception e)
            {
                ExceptionUtils.LogExceptionError(e, GetType().Name + " -> EnableDisable");
            }
        }

        protected virtual Task OnUserOperation(WebToWindowsUserOperation data)
        {
            // Do nothing here
            return Task.CompletedTask;
        }

        public virtual void Update(object data)
        {
            try
            {
                SafeBeginInvoke(() => WebView2.Update(data));
            }
            catch (Exception e)
            {
                ExceptionUtils.LogExceptionError(e, GetType().Name + " -> Update");
            }
        }

        public async Task UpdateAsync(object data)
        {
            try
            {
                // Unlike Update, this awaits the browser call directly instead of queuing it
                // through SafeBeginInvoke.
                await WebView2.UpdateAsync(data);
            }
            catch (Exception e)
            {
                ExceptionUtils.LogExceptionError(e, nameof(UpdateAsync));
            }
        }

        protected virtual void DisposeHtml()
        {
            // Unsubscribes before disposing so no further callbacks reach this control. Setting
            // WebView2 to null lets OnHandleDestroyed skip a second disposal.
            WebView2.AddinWebView2LoadCompleted -= AddinWebView2LoadCompleted;
            WebView2.AddinWebView2UserOperation -= OnWebView2UserOperation;
            WebView2.Dispose();
            WebView2 = null;
        }

        /// <summary>
        /// Releases the browser when the window handle goes for good (not when it is recreated),
        /// before Dispose runs.
        /// </summary>
        protected override void OnHandleDestroyed(EventArgs e)
        {
            if (!RecreatingHandle && WebView2 != null)
            {
                DisposeHtml();
            }
            base.OnHandleDestroyed(e);
        }

        /// <summary>
        /// Passed to SafeBeginInvoke on every queued browser call. Subclasses can override it.
        /// </summary>
        protected virtual bool ForceBeginInvoke => true;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        protected void SafeBeginInvoke(Action action)
        {
            this.SafeBeginInvoke(action, ForceBeginInvoke);
        }
    }
}
