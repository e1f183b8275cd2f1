using AddinInterfaces.Models.Widgets;
using AddinUI;
using System;
using System.Linq;
using System.Windows.Forms;

namespace AddinMenu.MenuHandlers.Reports.Functions
{
    /// <summary>
    /// Picks one field of a function to add to its formula as a parameter: the function's fields are
    /// listed, the user picks one and may type its value (a number, a cell reference or a quoted
    /// text, as written in a formula). OK hands back SelectedName, SelectedValue (null when left
    /// empty) and whether the parameter goes after the last one.
    /// </summary>
    public class FormulaFieldsSelector : AddinBaseForm<EmptyClass, EmptyClasses>
    {
        private readonly ListBox listBoxFields = new ListBox { Dock = DockStyle.Fill };
        private readonly TextBox textBoxValue = new TextBox { Dock = DockStyle.Top };
        private readonly CheckBox checkBoxLast = new CheckBox { Dock = DockStyle.Top, Text = "Add as the last parameter", Checked = true };
        private readonly Button buttonOK = new Button { Text = "OK", AutoSize = true };
        private readonly Button buttonCancel = new Button { Text = "Cancel", AutoSize = true, DialogResult = DialogResult.Cancel };

        public FormulaFieldsSelector()
        {
            Text = "Parameters";
            Width = 360;
            Height = 420;
            StartPosition = FormStartPosition.CenterParent;
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 40 };
            buttons.Controls.Add(buttonCancel);
            buttons.Controls.Add(buttonOK);
            Controls.Add(listBoxFields);
            Controls.Add(checkBoxLast);
            Controls.Add(textBoxValue);
            Controls.Add(new Label { Dock = DockStyle.Top, Text = "Value (optional):", Height = 20 });
            Controls.Add(buttons);
            AcceptButton = buttonOK;
            CancelButton = buttonCancel;

            buttonOK.Click += ButtonOK_Click;
            listBoxFields.SelectedIndexChanged += (s, e) => buttonOK.Enabled = listBoxFields.SelectedItem != null;
            listBoxFields.DoubleClick += ButtonOK_Click;
        }

        /// <summary>The function whose fields are offered.</summary>
        public Widget Widget { get; set; }

        public string SelectedName { get; private set; }
        public object SelectedValue { get; private set; }
        public bool AddAsLastParameter { get; private set; }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            var fields = Widget?.Schema?.Fields;
            if (fields != null)
            {
                listBoxFields.Items.AddRange(fields.Keys.OrderBy(k => k, StringComparer.OrdinalIgnoreCase).Cast<object>().ToArray());
            }

            buttonOK.Enabled = false;
        }

        private void ButtonOK_Click(object sender, EventArgs e)
        {
            if (listBoxFields.SelectedItem == null)
            {
                return;
            }

            SelectedName = (string)listBoxFields.SelectedItem;
            SelectedValue = string.IsNullOrWhiteSpace(textBoxValue.Text) ? null : textBoxValue.Text.Trim();
            AddAsLastParameter = checkBoxLast.Checked;
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
