/*
 * Modal confirmation that lists, by name, the dynamic ranges whose size changed. The caller sets
 * Schemas before showing it and then reads the DialogResult.
 */
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.DynamicRanges;
using System.Linq;
using System.Windows.Forms;

namespace AddinExcelMenu.MenuHandlers.DynamicRanges
{
    /// <summary>
    /// Asks before the refresh fills dynamic ranges whose size changed: OK goes on, anything else
    /// cancels the fill.
    /// </summary>
    public class DynamicRangeUpdate : Form
    {
        private readonly ListBox _schemas = new ListBox { Dock = DockStyle.Fill };
        private readonly Button _ok = new Button { Text = "Update", Dock = DockStyle.Bottom, DialogResult = DialogResult.OK };
        /// <summary>
        /// Each button closes the modal form with its own DialogResult, and closing the window any
        /// other way also gives Cancel.
        /// </summary>
        private readonly Button _cancel = new Button { Text = "Cancel", Dock = DockStyle.Bottom, DialogResult = DialogResult.Cancel };

        public ControlObjects ControlObjects { get; set; }
        public ICallContext Context { get; set; }
        public DynamicRangesSchemas Schemas { get; set; }

        public DynamicRangeUpdate()
        {
            Text = "These dynamic ranges changed size and will be updated";
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new System.Drawing.Size(360, 240);
            Controls.Add(_schemas);
            Controls.Add(_ok);
            Controls.Add(_cancel);
            // Enter confirms and Esc cancels.
            AcceptButton = _ok;
            CancelButton = _cancel;
        }

        protected override void OnLoad(System.EventArgs e)
        {
            base.OnLoad(e);
            // The items are plain names, not schemas, so the list is only for display; a null
            // Schemas shows an empty list.
            _schemas.Items.AddRange((Schemas ?? new DynamicRangesSchemas()).Select(s => (object)s.Name).ToArray());
        }
    }
}
