/*
 * A fixed-size OK/Cancel dialog over one check box. The caller sets CompressImages before showing
 * it and reads it back after an OK result.
 */
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using System.Windows.Forms;

namespace AddinPowerPointMenu.MenuHandlers
{
    /// <summary>
    /// The presentation's add-in settings: whether published pictures are compressed.
    /// </summary>
    public class SettingsPPDlg : Form
    {
        private readonly CheckBox _compressImages = new CheckBox { Text = "Compress images", AutoSize = true, Left = 12, Top = 12 };

        public ICallContext Context { get; set; }
        public ControlObjects ControlObjects { get; set; }

        /// <summary>
        /// Reads and writes the check box directly, so it reports what the user ticked even after
        /// Cancel. Check the dialog result before using the value.
        /// </summary>
        public bool CompressImages
        {
            get => _compressImages.Checked;
            set => _compressImages.Checked = value;
        }

        public SettingsPPDlg()
        {
            Text = "Settings";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = MaximizeBox = false;
            ClientSize = new System.Drawing.Size(260, 80);
            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Left = 92, Top = 44 };
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Left = 174, Top = 44 };
            Controls.AddRange(new Control[] { _compressImages, ok, cancel });
            // Enter and Esc map to OK and Cancel, and the buttons' DialogResult closes the modal
            // dialog without click handlers.
            AcceptButton = ok;
            CancelButton = cancel;
        }
    }
}
