using DotNetUtils;
using System;
using System.Threading;
using System.Windows.Forms;

namespace AddinMenu
{
    /// <summary>
    /// The wait dialog shown while an operation runs: a caption, a text and, when asked, a
    /// Cancel button that cancels the operation's token. CloseWithoutCancel ends it without
    /// touching the token; CloseImmediately makes it close as soon as it is shown.
    /// </summary>
    public class GenericDialog : Form
    {
        private readonly Label _label;
        private readonly Button _cancelButton;

        public GenericDialog()
        {
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            ControlBox = false;
            ShowInTaskbar = false;
            MinimizeBox = false;
            MaximizeBox = false;
            ClientSize = new System.Drawing.Size(360, 110);
            _label = new Label { Dock = DockStyle.Top, Height = 60, TextAlign = System.Drawing.ContentAlignment.MiddleCenter };
            _cancelButton = new Button { Text = "Cancel", Anchor = AnchorStyles.Bottom, Width = 90, Visible = false };
            _cancelButton.Location = new System.Drawing.Point((ClientSize.Width - _cancelButton.Width) / 2, 70);
            _cancelButton.Click += (s, e) => Cancel();
            Controls.Add(_cancelButton);
            Controls.Add(_label);
        }

        public string DialogCaption { get => Text; set => Text = value; }

        public string DialogText { get => _label.Text; set => _label.Text = value; }

        /// <summary>The text, settable from any thread (posted to the dialog's thread).</summary>
        public string WaitMessage
        {
            get => _label.Text;
            set
            {
                if (IsHandleCreated && InvokeRequired)
                    BeginInvoke(new Action(() => _label.Text = value));
                else
                    _label.Text = value;
            }
        }

        /// <summary>Changes the text while the dialog is up (from any thread).</summary>
        public void SetLabelText(string text) => WaitMessage = text;

        public bool ShowCancelButton { get => _cancelButton.Visible; set => _cancelButton.Visible = value; }

        public CancellationTokenSource CancellationSource { get; set; }

        public IWin32Window AppParentWindow { get; set; }

        public bool CloseImmediately { get; set; }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            if (CloseImmediately)
                CloseWithoutCancel();
        }

        private void Cancel()
        {
            try
            {
                CancellationSource?.Cancel();
            }
            catch (ObjectDisposedException ex)
            {
                ExceptionUtils.LogExceptionWarn(ex, "GenericDialog.Cancel", null);
            }
            _cancelButton.Enabled = false;
        }

        public void CloseWithoutCancel()
        {
            if (IsDisposed)
                return;
            if (IsHandleCreated && InvokeRequired)
            {
                BeginInvoke(new Action(CloseWithoutCancel));
                return;
            }
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
