// Stand-in for the WebView2 control (Edge renderer can't run here): a plain WinForms control that
// shows the address it was told to load and what was sent to the page, and hands page events on.
using System;
using System.ComponentModel;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control, ISupportInitialize
    {
        private Uri _source;

        public WebView2()
        {
            SetStyle(ControlStyles.ResizeRedraw | ControlStyles.OptimizedDoubleBuffer, true);
        }

        public CoreWebView2CreationProperties CreationProperties { get; set; }

        public Color DefaultBackgroundColor
        {
            get => BackColor;
            set => BackColor = value;
        }

        public double ZoomFactor { get; set; } = 1d;

        public bool AllowExternalDrop { get; set; } = true;

        [Browsable(false)]
        public CoreWebView2 CoreWebView2 { get; private set; }

        public event EventHandler<CoreWebView2InitializationCompletedEventArgs> CoreWebView2InitializationCompleted;

        /// <summary>Setting it navigates once the core exists; before that it is kept and loaded on initialization.</summary>
        public Uri Source
        {
            get => _source;
            set
            {
                _source = value;
                // Unlike the real WebView2, whose Source setter starts initializing the core when
                // none exists, this one only stores the address until EnsureCoreWebView2Async is
                // called.
                CoreWebView2?.Navigate(value.AbsoluteUri);
                Invalidate();
            }
        }

        /// <summary>
        /// Completes at once: the core is made and the initialization event raised before the
        /// returned, already finished task comes back, whereas the real control initializes
        /// asynchronously.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 == null)
            {
                CoreWebView2 = new CoreWebView2(environment, this);
                CoreWebView2InitializationCompleted?.Invoke(this, new CoreWebView2InitializationCompletedEventArgs());
                if (_source != null)
                {
                    CoreWebView2.Navigate(_source.AbsoluteUri);
                }
            }
            return Task.CompletedTask;
        }

        public void BeginInit() { }

        public void EndInit() { }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var scripts = CoreWebView2?.ExecutedScripts;
            string text = "WebView2 stand-in\n" + (_source?.AbsoluteUri ?? "(no source)")
                + (scripts == null ? "\n(not initialized)" : $"\n{scripts.Count} script(s) run" + (scripts.Count > 0 ? ":\n" + scripts[scripts.Count - 1] : ""));
            TextRenderer.DrawText(e.Graphics, text, Font, ClientRectangle, ForeColor,
                TextFormatFlags.WordBreak | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            ControlPaint.DrawBorder(e.Graphics, ClientRectangle, SystemColors.ControlDark, ButtonBorderStyle.Solid);
        }
    }
}
