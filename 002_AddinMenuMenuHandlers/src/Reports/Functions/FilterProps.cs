/*
 * Builds a filter choice for one field of a workbook template and returns it to the caller as
 * SelectedData plus a target cell address. Loading fills the table list from AllTemplateTables and
 * selects the first table. That selection runs FillFieldsAndFunctions, which loads the table's
 * visible fields and the functions built on it. Picking a field copies its name into the name box.
 * OK passes the current control values and ExistingFilters to the static Validate, shows any
 * message in the error label, and only on success sets the results and closes with
 * DialogResult.OK.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Filters;
using AddinUI;
using DotNetUtils;
using ExcelExtensions;

namespace AddinMenu.MenuHandlers.Reports.Functions
{
    /// <summary>
    /// Adds a filter (or list) on a field of one of the templates the workbook uses: a table filter,
    /// shown on the ribbon, or, when EnableScopeSection is set, a filter of one function on that
    /// template. EditTableFunction rebuilds an existing table filter, so the field may be one already
    /// filtered. OK hands back SelectedFilterInfo and AddToAddress, the cell where the filter's name
    /// cell goes.
    /// </summary>
    public class FilterProps : AddinBaseForm<EmptyClass, EmptyClasses>
    {
        private readonly ComboBox comboBoxTables = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
        private readonly ComboBox comboBoxFields = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
        private readonly TextBox textBoxName = new TextBox { Dock = DockStyle.Fill };
        /// <summary>
        /// Order is limited to 0 through 1000; OK casts the decimal value to int for
        /// SelectedFilterOrder.
        /// </summary>
        private readonly NumericUpDown numericOrder = new NumericUpDown { Minimum = 0, Maximum = 1000, Dock = DockStyle.Fill };
        /// <summary>
        /// Table scope is checked by default, so unless the user switches to Function the result
        /// has ShowInRibbon true and no function.
        /// </summary>
        private readonly RadioButton radioTable = new RadioButton { Text = "Table (ribbon)", Checked = true, AutoSize = true };
        private readonly RadioButton radioFunction = new RadioButton { Text = "Function", AutoSize = true };
        /// <summary>
        /// OnLoad disables this list, and the CheckedChanged handler of radioFunction then enables
        /// it only while Function scope is checked.
        /// </summary>
        private readonly ComboBox comboBoxFunctions = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
        private readonly TextBox textBoxAddress = new TextBox { Dock = DockStyle.Fill };
        private readonly Label labelError = new Label { AutoSize = true, ForeColor = System.Drawing.Color.Firebrick };
        private readonly Button buttonOK = new Button { Text = "OK" };
        private readonly Button buttonCancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };

        /// <summary>
        /// Source of the Table list; when null, OnLoad uses an empty collection and no tables are
        /// offered.
        /// </summary>
        public TemplateTables AllTemplateTables { get; set; }
        /// <summary>
        /// Filters already in the workbook, which Validate checks for duplicates; null counts as
        /// none.
        /// </summary>
        public FilterValuesList ExistingFilters { get; set; }
        /// <summary>
        /// The Function option can be chosen only when this is true and EditTableFunction is false.
        /// </summary>
        public bool EnableScopeSection { get; set; }
        /// <summary>
        /// Lets Validate accept a field that already has a matching filter, and keeps the Function
        /// option disabled.
        /// </summary>
        public bool EditTableFunction { get; set; }
        public string Title { get; set; }

        /// <summary>
        /// Set only by a successful OK, so it stays null when the dialog is cancelled.
        /// </summary>
        public SelectedData SelectedFilterInfo { get; private set; }
        public string AddToAddress { get; private set; }

        public FilterProps()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(8) };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            var scope = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill };
            scope.Controls.AddRange(new Control[] { radioTable, radioFunction });
            var buttons = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
            buttons.Controls.AddRange(new Control[] { buttonCancel, buttonOK });
            AddRow(layout, "Table", comboBoxTables);
            AddRow(layout, "Field", comboBoxFields);
            AddRow(layout, "Name", textBoxName);
            AddRow(layout, "Order on ribbon", numericOrder);
            AddRow(layout, "Scope", scope);
            AddRow(layout, "Function", comboBoxFunctions);
            AddRow(layout, "Add at cell", textBoxAddress);
            layout.Controls.Add(labelError);
            layout.SetColumnSpan(labelError, 2);
            layout.Controls.Add(buttons);
            layout.SetColumnSpan(buttons, 2);
            Controls.Add(layout);

            comboBoxTables.SelectedIndexChanged += (s, e) => FillFieldsAndFunctions();
            comboBoxFields.SelectedIndexChanged += (s, e) => textBoxName.Text = SelectedField?.Name ?? string.Empty;
            radioFunction.CheckedChanged += (s, e) => comboBoxFunctions.Enabled = radioFunction.Checked;
            buttonOK.Click += buttonOK_Click;
            AcceptButton = buttonOK;
            CancelButton = buttonCancel;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = MaximizeBox = false;
            ClientSize = new System.Drawing.Size(420, 300);
        }

        /// <summary>
        /// The grid has two columns, so the label lands in the first column and the control in the
        /// second; rows stay aligned only while every call adds exactly these two controls.
        /// </summary>
        private static void AddRow(TableLayoutPanel layout, string caption, Control control)
        {
            layout.Controls.Add(new Label { Text = caption, AutoSize = true, Anchor = AnchorStyles.Left });
            layout.Controls.Add(control);
        }

        /// <summary>
        /// Each list holds ControlItem wrappers; these properties unwrap the chosen value, or give
        /// null when nothing is selected.
        /// </summary>
        private TemplateTable SelectedTable => (comboBoxTables.SelectedItem as Talvezo.DotNet.WinUtils.WinForms.ControlItem<TemplateTable>)?.Value;
        private TemplateField SelectedField => (comboBoxFields.SelectedItem as Talvezo.DotNet.WinUtils.WinForms.ControlItem<TemplateField>)?.Value;
        private WidgetSchema SelectedFunction => (comboBoxFunctions.SelectedItem as Talvezo.DotNet.WinUtils.WinForms.ControlItem<WidgetSchema>)?.Value;

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            Text = Title;
            radioFunction.Enabled = EnableScopeSection && !EditTableFunction;
            comboBoxFunctions.Enabled = false;
            foreach (var table in AllTemplateTables ?? new TemplateTables())
            {
                comboBoxTables.Items.Add(new Talvezo.DotNet.WinUtils.WinForms.ControlItem<TemplateTable>(table.Name, table));
            }
            if (comboBoxTables.Items.Count > 0)
            {
                // Setting the index raises SelectedIndexChanged, which fills the field and
                // function lists for the first table.
                comboBoxTables.SelectedIndex = 0;
            }
            // If finding the default address fails, the failure is only logged as a warning and
            // the address box stays empty for the user to fill.
            try
            {
                // The cells go, by default, to the next free spot from the active cell.
                textBoxAddress.Text = Context?.RunningApp?.Cell?.AsRange()?.NextEmptyColumnAndRow()?.TryGetAddress() ?? string.Empty;
            }
            catch (Exception ex)
            {
                ex.LogExceptionWarn("FilterProps -> default address");
            }
        }

        // The visible fields of the chosen template, and the workbook's functions built on it.
        private void FillFieldsAndFunctions()
        {
            // Both lists are cleared first, so a change of table never leaves fields or functions
            // of the previous table behind.
            comboBoxFields.Items.Clear();
            comboBoxFunctions.Items.Clear();
            var table = SelectedTable;
            if (table == null)
            {
                return;
            }
            // Hidden fields are skipped, and a null Fields collection gives an empty list.
            foreach (var field in (table.Fields ?? new TemplateFields()).Where(f => !f.IsHidden))
            {
                // The field object is given its table's Id before it is offered, so the field
                // handed back in SelectedData carries its table.
                field.TableId = table.Id;
                comboBoxFields.Items.Add(new Talvezo.DotNet.WinUtils.WinForms.ControlItem<TemplateField>(field.Name, field));
            }
            if (comboBoxFields.Items.Count > 0)
            {
                // Selecting the first field raises the field list's handler, which copies the
                // field's name into the name box.
                comboBoxFields.SelectedIndex = 0;
            }
            if (ControlObjects?.WP != null && Context != null)
            {
                // Only function widgets of the current file whose schema TemplateId equals this
                // table's Id are offered.
                foreach (var widget in ControlObjects.WP.Widgets.For(Context).GetFunctionWidgetsByFileName(Context.FilePath, false).Values
                             .Where(w => w.Schema != null && w.Schema.TemplateId == table.Id))
                {
                    comboBoxFunctions.Items.Add(new Talvezo.DotNet.WinUtils.WinForms.ControlItem<WidgetSchema>(widget.Schema.Name, widget.Schema));
                }
            }
        }

        /// <summary>
        /// Null when the choice can be taken, else why not: a field, a name, a function for the
        /// function scope and an address are needed, and a new filter may not repeat one the
        /// workbook has on the same field and scope.
        /// </summary>
        internal static string Validate(TemplateField field, string name, bool functionScope, WidgetSchema function, string address,
            FilterValuesList existingFilters, bool editTableFunction)
        {
            // The checks run in this order and the first failure wins; with no field and no name,
            // for example, only "Select a field." is returned.
            if (field == null)
                return "Select a field.";
            if (StringUtils.IsNullOrWhiteSpace(name))
                return "Enter a name.";
            if (functionScope && function == null)
                return "Select a function.";
            if (StringUtils.IsNullOrWhiteSpace(address))
                return "Enter the cell where the filter goes.";
            // A duplicate is an existing filter on the same field Id and of the same kind. In
            // function scope it must be a FunctionFilter whose widget schema Id matches the
            // function; in table scope any TableFilter matches. Here function is non-null, because
            // the earlier check already returned for a missing function. Null entries and a null
            // list count as no duplicate.
            var exists = existingFilters?.Any(f => f?.Filter != null && f.Filter.Id == field.Id &&
                (functionScope
                    ? f.Filter is FunctionFilter && f.Widget?.Schema?.Id == function.Id
                    : f.Filter is TableFilter)) ?? false;
            if (exists && !editTableFunction)
                return "This field already has a filter.";
            return null;
        }

        private void buttonOK_Click(object sender, EventArgs e)
        {
            var functionScope = radioFunction.Checked;
            var error = Validate(SelectedField, textBoxName.Text, functionScope, SelectedFunction, textBoxAddress.Text, ExistingFilters, EditTableFunction);
            // A successful check clears any earlier message from the label.
            labelError.Text = error ?? string.Empty;
            if (error != null)
            {
                return;
            }
            // Name and address are trimmed. Function is set only in function scope, and
            // ShowInRibbon is the opposite of function scope.
            SelectedFilterInfo = new SelectedData
            {
                SelectedTemplateField = SelectedField,
                Function = functionScope ? SelectedFunction : null,
                SelectedFilterDisplayName = textBoxName.Text.Trim(),
                SelectedFilterOrder = (int)numericOrder.Value,
                ShowInRibbon = !functionScope
            };
            AddToAddress = textBoxAddress.Text.Trim();
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
