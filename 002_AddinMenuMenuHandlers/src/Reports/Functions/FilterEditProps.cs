/*
 * A small modal editor. OnLoad copies SelectedFilterInfo into the controls and disables those
 * whose Enable flag is off. OK writes the name, plus only the enabled fields, back before closing,
 * and Cancel changes nothing.
 */
using System;
using System.Windows.Forms;
using AddinUI;
using DotNetUtils;

namespace AddinMenu.MenuHandlers.Reports.Functions
{
    /// <summary>
    /// Renames a filter and sets its place on the ribbon: the order when EnableOrder is set, and
    /// whether it shows on the ribbon when EnableShowInRibbon is set. It edits SelectedFilterInfo in
    /// place, and only on OK.
    /// </summary>
    public class FilterEditProps : AddinBaseForm<EmptyClass, EmptyClasses>
    {
        private readonly TextBox textBoxName = new TextBox { Dock = DockStyle.Fill };
        private readonly NumericUpDown numericOrder = new NumericUpDown { Minimum = 0, Maximum = 1000, Dock = DockStyle.Fill };
        private readonly CheckBox checkBoxShowInRibbon = new CheckBox { Text = "Show in ribbon", AutoSize = true };
        private readonly Button buttonOK = new Button { Text = "OK" };
        private readonly Button buttonCancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };

        public bool EnableOrder { get; set; }
        public bool EnableShowInRibbon { get; set; }
        public SelectedData SelectedFilterInfo { get; set; }

        public FilterEditProps()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The table fills row by row across two columns, each label to the left of its control,
        /// while the checkbox and the button row span both columns. The right-to-left flow with
        /// Cancel added first puts Cancel at the right edge and OK to its left.
        /// </summary>
        private void InitializeComponent()
        {
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(8) };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            layout.Controls.Add(new Label { Text = "Name", AutoSize = true, Anchor = AnchorStyles.Left });
            layout.Controls.Add(textBoxName);
            layout.Controls.Add(new Label { Text = "Order on ribbon", AutoSize = true, Anchor = AnchorStyles.Left });
            layout.Controls.Add(numericOrder);
            layout.Controls.Add(checkBoxShowInRibbon);
            layout.SetColumnSpan(checkBoxShowInRibbon, 2);
            var buttons = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
            buttons.Controls.AddRange(new Control[] { buttonCancel, buttonOK });
            layout.Controls.Add(buttons);
            layout.SetColumnSpan(buttons, 2);
            Controls.Add(layout);

            buttonOK.Click += buttonOK_Click;
            AcceptButton = buttonOK;
            CancelButton = buttonCancel;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = MaximizeBox = false;
            Text = "Edit Filter";
            ClientSize = new System.Drawing.Size(360, 160);
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            textBoxName.Text = SelectedFilterInfo?.SelectedFilterDisplayName ?? string.Empty;
            // Clamps the stored order into the control's 0 to 1000 range, since setting a value
            // outside it would throw. An order of 1500 shows as 1000, and a missing order as 0.
            numericOrder.Value = Math.Max(numericOrder.Minimum, Math.Min(numericOrder.Maximum, SelectedFilterInfo?.SelectedFilterOrder ?? 0));
            numericOrder.Enabled = EnableOrder;
            checkBoxShowInRibbon.Checked = SelectedFilterInfo?.ShowInRibbon ?? false;
            checkBoxShowInRibbon.Enabled = EnableShowInRibbon;
        }

        private void buttonOK_Click(object sender, EventArgs e)
        {
            // A filter keeps a name: an empty one leaves the dialog open.
            if (StringUtils.IsNullOrWhiteSpace(textBoxName.Text))
            {
                textBoxName.Focus();
                return;
            }
            // With no info given, a new SelectedData is created, so after OK the caller must read
            // the result from SelectedFilterInfo rather than from its own reference.
            SelectedFilterInfo = SelectedFilterInfo ?? new SelectedData();
            SelectedFilterInfo.SelectedFilterDisplayName = textBoxName.Text.Trim();
            // Disabled fields are not written back, so a value that is shown but not editable
            // never overwrites the stored one.
            if (EnableOrder)
            {
                SelectedFilterInfo.SelectedFilterOrder = (int)numericOrder.Value;
            }
            if (EnableShowInRibbon)
            {
                SelectedFilterInfo.ShowInRibbon = checkBoxShowInRibbon.Checked;
            }
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
