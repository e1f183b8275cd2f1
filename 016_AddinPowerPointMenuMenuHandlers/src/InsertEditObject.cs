/*
 * A fixed-size OK/Cancel dialog that collects one link for a shape. The caller sets Input,
 * Description, CustomTitle and AsPicture before showing it, then reads Output and
 * IsManualSizeManage after it closes with OK. The closing handler turns the text box into an
 * ObjectMetaData and keeps the dialog open while that metadata has no Value.
 */
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using PowerPointExtensions.Common;
using System.Linq;
using System.Windows.Forms;

namespace AddinPowerPointMenu.MenuHandlers
{
    /// <summary>
    /// Asks for the object a shape links to: a widget id from a dashboard (kept as a publish-object link) or a
    /// whole link text; Output holds what was entered.
    /// </summary>
    public class InsertEditObject : Form
    {
        private readonly Label _description = new Label { AutoSize = true, Left = 12, Top = 12 };
        private readonly TextBox _link = new TextBox { Left = 12, Top = 36, Width = 296 };
        private readonly CheckBox _manualSize = new CheckBox { Text = "Keep my size", AutoSize = true, Left = 12, Top = 66 };

        public ControlObjects ControlObjects { get; set; }
        public ICallContext Context { get; set; }
        public IUIContext UIContext { get; set; }
        public string ElementName { get; set; }
        /// <summary>
        /// AsPicture is read when the dialog closes with OK and passed into the new Output, so it
        /// must be set before then.
        /// </summary>
        public bool AsPicture { get; set; }
        /// <summary>
        /// Write-only, and only RawString reaches the text box, so editing starts from the raw link
        /// text whatever else Input holds.
        /// </summary>
        public ObjectMetaData Input { set => _link.Text = value?.RawString; }
        public ObjectMetaData Output { get; private set; }
        public string Description { set => _description.Text = value; }
        public string CustomTitle { set => Text = value; }

        public bool IsManualSizeManage
        {
            get => _manualSize.Checked;
            set => _manualSize.Checked = value;
        }

        public InsertEditObject()
        {
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = MaximizeBox = false;
            ClientSize = new System.Drawing.Size(320, 130);
            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Left = 152, Top = 96 };
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Left = 234, Top = 96 };
            Controls.AddRange(new Control[] { _description, _link, _manualSize, ok, cancel });
            // Enter presses OK and Esc presses Cancel. Each button's DialogResult closes the form
            // with no click handler.
            AcceptButton = ok;
            CancelButton = cancel;
            FormClosing += (s, e) =>
            {
                // Cancel or closing the window leaves Output as it was and lets the form close.
                if (DialogResult != DialogResult.OK)
                {
                    return;
                }
                // A bare widget id becomes its publish-object link.
                var text = _link.Text.Trim();
                // Example: "  1234 " trims to "1234", which is all digits, so Output gets
                // DR_PUBLISH_OBJECT_TAG, a colon and 1234. "12a" or an empty box is passed on as
                // typed, only trimmed.
                Output = new ObjectMetaData(text.Length > 0 && text.All(char.IsDigit) ? $"{ValuesRefreshUtils.DR_PUBLISH_OBJECT_TAG}:{text}" : text, AsPicture);
                // Cancelling the close keeps the dialog open so the text can be corrected.
                // Meanwhile Output already holds the metadata whose Value is null.
                e.Cancel = Output.Value == null;
            };
        }
    }
}
