/*
 * Builds a modal password prompt in code, with a label, a masked text box and OK and Cancel
 * buttons. The window title and prompt text come from the resource manager of ControlObjects when
 * the form loads. After ShowDialog, ReturnPassword gives the typed text only when the dialog ended
 * with OK.
 */
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using System.Drawing;
using System.Windows.Forms;

namespace AddinAPI.Password
{
    /// <summary>
    /// Asks the user for the workbook's password; OK leaves it in ReturnPassword.
    /// </summary>
    public class PasswordInput : Form
    {
        private readonly TextBox _password;

        public PasswordInput()
        {
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(320, 110);
            var prompt = new Label { Location = new Point(12, 12), Size = new Size(296, 30) };
            _password = new TextBox { Location = new Point(12, 45), Size = new Size(296, 20), UseSystemPasswordChar = true };
            // The buttons' DialogResult values close a modal form with that result, so neither
            // button needs a click handler.
            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(152, 76), Size = new Size(75, 23) };
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(233, 76), Size = new Size(75, 23) };
            Controls.AddRange(new Control[] { prompt, _password, ok, cancel });
            // Enter acts as OK and Esc as Cancel.
            AcceptButton = ok;
            CancelButton = cancel;
            // The texts are read at Load rather than in the constructor, so a ControlObjects
            // assigned after construction is still used; a missing resource manager leaves both
            // texts empty.
            Load += (s, e) =>
            {
                Text = ControlObjects?.RM?.GetString("AppTitle") ?? "";
                prompt.Text = ControlObjects?.RM?.GetString("DocumentPasswordPromptMessage") ?? "";
            };
        }

        public ICallContext Context { get; set; }

        public ControlObjects ControlObjects { get; set; }

        /// <summary>
        /// Cancel, closing the window, or reading this before the dialog ends gives null; OK with
        /// an empty box gives an empty string.
        /// </summary>
        public string ReturnPassword => DialogResult == DialogResult.OK ? _password.Text : null;
    }
}
