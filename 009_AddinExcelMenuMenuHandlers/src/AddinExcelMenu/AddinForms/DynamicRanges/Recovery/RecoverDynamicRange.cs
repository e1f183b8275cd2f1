/*
 * Lets the user pick one of the file's dynamic ranges known to the server so it can be recovered.
 * OnLoad fills the list asynchronously from DynamicRangesData.GetSchemas. The OK click turns the
 * pick into SchemaToRecover, which the caller reads after the dialog closes.
 */
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.DynamicRanges;
using System;
using System.Windows.Forms;

namespace AddinExcelMenu.AddinForms.DynamicRanges.Recovery
{
    /// <summary>
    /// Lists the file's dynamic ranges known to the server; the one the user picks comes back as
    /// SchemaToRecover, a new schema under the same name that replaces it (RecoveredId) once created.
    /// </summary>
    public class RecoverDynamicRange : Form
    {
        /// <summary>
        /// The items are the schema objects themselves, displayed by Name, so SelectedItem casts
        /// back to DynamicRangeSchema in the click handler.
        /// </summary>
        private readonly ListBox _schemas = new ListBox { Dock = DockStyle.Fill, DisplayMember = nameof(DynamicRangeSchema.Name) };
        private readonly Button _ok = new Button { Text = "Recover", Dock = DockStyle.Bottom, DialogResult = DialogResult.OK };

        public ControlObjects ControlObjects { get; set; }
        public ICallContext Context { get; set; }
        public DynamicRangeSchema SchemaToRecover { get; private set; }

        public RecoverDynamicRange()
        {
            Text = "Recover dynamic range";
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new System.Drawing.Size(320, 240);
            Controls.Add(_schemas);
            Controls.Add(_ok);
            AcceptButton = _ok;
            // The button sets the form's result to OK before its Click handlers run, so with no
            // pick this handler's Cancel wins and SchemaToRecover stays null.
            _ok.Click += (s, e) =>
            {
                // Only the name carries over, along with the picked Id as RecoveredId.
                if (_schemas.SelectedItem is DynamicRangeSchema picked)
                    SchemaToRecover = new DynamicRangeSchema { Name = picked.Name, RecoveredId = picked.Id };
                else
                    DialogResult = DialogResult.Cancel;
            };
        }

        protected override async void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // A null answer lists nothing, which leaves OK to cancel.
            var schemas = await ControlObjects.DynamicRangesData.GetSchemas(Context);
            _schemas.Items.Clear();
            foreach (var schema in schemas ?? new DynamicRangesSchemas())
                _schemas.Items.Add(schema);
        }
    }
}
