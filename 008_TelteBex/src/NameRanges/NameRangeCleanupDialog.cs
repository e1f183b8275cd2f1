using System.Drawing;
using System.Windows.Forms;

namespace TelteBex.NameRanges
{
    /// <summary>
    /// Dialog that lets the user choose between a remove action and continuing, with a
    /// checkbox to stop showing it again.
    /// </summary>
    internal class NameRangeCleanupDialog : Form
    {
        private const int ClientW = 488;
        private const int ClientH = 238;
        private const int DialogMargin = 12;
        private const int ControlSpacing = 8;

        private const int LabelTop = 12;
        private const int LabelHeight = 130;
        private const int CheckboxTop = LabelTop + LabelHeight + ControlSpacing;
        /// <summary>
        /// Fixed so buttons sit below the checkbox (top 150) with room for its text.
        /// </summary>
        private const int ButtonTop = 192;
        private const int ButtonGap = 8;

        private readonly CheckBox _suppressCheckBox;
        /// <summary>
        /// Distinguishes a button click from closing via the title bar, which must never count as
        /// suppression.
        /// </summary>
        private bool _buttonClicked;

        public bool UserChoseRemove { get; private set; }

        /// <summary>
        /// True only when the user clicked the continue button AND ticked the
        /// don't-show-again checkbox. Caller is expected to record whatever it needs to
        /// honour this going forward.
        /// </summary>
        public bool SuppressFuture => _buttonClicked && !UserChoseRemove && _suppressCheckBox.Checked;

        public NameRangeCleanupDialog(
            string title,
            string message,
            string checkboxText,
            string removeButtonText,
            string continueButtonText)
        {
            // Font scaling is declared before sizes are set so the 6x13 design base scales all
            // later dimensions together.
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;

            ClientSize = new Size(ClientW, ClientH);
            Text = title;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;

            int innerW = ClientSize.Width - (DialogMargin * 2);

            var messageLabel = new Label
            {
                Text = message,
                Left = DialogMargin,
                Top = LabelTop,
                Width = innerW,
                Height = LabelHeight,
                AutoSize = false,
            };

            _suppressCheckBox = new CheckBox
            {
                Text = checkboxText,
                Left = DialogMargin,
                Top = CheckboxTop,
                Width = innerW,
                AutoSize = true,
            };

            // AutoSize both buttons and only give them an explicit Top. The horizontal layout
            // is deferred to Load once AutoSize has resolved Width.
            var removeButton = new Button
            {
                Text = removeButtonText,
                Top = ButtonTop,
                AutoSize = true,
                Padding = new Padding(12, 0, 12, 0),
            };
            removeButton.Click += (s, e) =>
            {
                _buttonClicked = true;
                UserChoseRemove = true;
                // Setting DialogResult on a modal form already closes it; Close() also covers a
                // non-modal Show().
                DialogResult = DialogResult.OK;
                Close();
            };

            var continueButton = new Button
            {
                Text = continueButtonText,
                Top = ButtonTop,
                AutoSize = true,
                Padding = new Padding(12, 0, 12, 0),
            };
            continueButton.Click += (s, e) =>
            {
                _buttonClicked = true;
                UserChoseRemove = false;
                DialogResult = DialogResult.Cancel;
                Close();
            };

            Controls.AddRange(new Control[]
            {
                messageLabel,
                _suppressCheckBox,
                removeButton,
                continueButton,
            });

            // Enter triggers remove and Escape triggers continue, going through the Click handlers
            // so the flags are set.
            AcceptButton = removeButton;
            CancelButton = continueButton;

            // After AutoSize resolves the button widths, center the pair horizontally with
            // symmetric margins. Grow the form if the pair is too wide.
            Load += (s, e) =>
            {
                var pairWidth = removeButton.Width + ButtonGap + continueButton.Width;
                // Example: pair widths 120 + 8 + 100 = 228 give startX (488 - 228) / 2 = 130.
                var startX = (ClientSize.Width - pairWidth) / 2;
                if (startX < DialogMargin)
                {
                    // Only widens the form; height and the other controls' widths stay as laid
                    // out.
                    ClientSize = new Size(pairWidth + (DialogMargin * 2), ClientSize.Height);
                    startX = DialogMargin;
                }
                removeButton.Left = startX;
                continueButton.Left = startX + removeButton.Width + ButtonGap;
            };
        }
    }
}
