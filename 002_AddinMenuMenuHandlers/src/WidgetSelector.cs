/*
 * Shows a dialog that lists widgets for a file and stores the user's choice in Result. Callers set
 * FilePath, Mode, CurrentWidgets and ShowFormulaPreview before showing the form, because the Load
 * handler reads them. On load, an empty widget set is filled from the file's widgets according to
 * Mode, and each entry is wrapped in a WidgetItem for the list box. Selecting an entry writes a
 * formula preview into the text box, and EnableDisable recomputes which buttons can be used after
 * each selection or text change.
 */
using AddinInterfaces.Models.Widgets;
using AddinUI;
using DotNetUtils;
using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace AddinMenu.MenuHandlers
{
    public class WidgetSelector : AddinBaseForm<EmptyClass, EmptyClasses>
    {
        /// <summary>
        /// Only all and functions trigger a lookup when no widgets are passed; widgets uses
        /// CurrentWidgets as given.
        /// </summary>
        public enum WidgetSelectorMode
        {
            all,
            widgets,
            functions
        }

        public string FilePath { get; set; }
        public Widget Result { get; set; }
        public Widgets CurrentWidgets { get; set; }
        public WidgetSelectorMode Mode { get; set; }
        /// <summary>
        /// When false, the formula label, text box and copy button are hidden on load.
        /// </summary>
        public bool ShowFormulaPreview { get; set; } = true;

        public WidgetSelector()
        {
            InitializeComponent();
        }

        private void WidgetSelector_Load(object sender, EventArgs e)
        {
            Init();

            //if widgets not passed take all user's
            if (CurrentWidgets.IsNullOrEmpty())
            {
                if (Mode == WidgetSelectorMode.all)
                {
                    CurrentWidgets = ControlObjects.WP.Widgets.For(FilePath).GetWidgetsReportsByFileName(FilePath);
                }
                else if (Mode == WidgetSelectorMode.functions)
                {
                    CurrentWidgets = ControlObjects.WP.Widgets.For(FilePath).GetFunctionWidgetsByFileName(FilePath);
                }
            }

            // Each entry is a key/value pair; only the value is kept, wrapped so the list box
            // displays it through WidgetItem.ToString.
            foreach (var widget in CurrentWidgets)
            {
                listBoxWidgets.Items.Add(new WidgetItem { Widget = widget.Value });
            }

            buttonCopyFormula.Visible = labelFormula.Visible = textBoxFormula.Visible = ShowFormulaPreview;
            // The warning label is shown only when there is nothing to pick.
            labelMissingWidgets.Visible = listBoxWidgets.Items.Count == 0;

            EnableDisable();
        }

        private void ButtonCopyFormula_Click(object sender, EventArgs e)
        {
            Clipboard.SetText(textBoxFormula.Text);
        }

        /// <summary>
        /// buttonOK carries DialogResult.OK, so after this sets Result the form closes with OK.
        /// </summary>
        private void ButtonOK_Click(object sender, EventArgs e)
        {
            //pass selected widget
            Result = (listBoxWidgets.SelectedItem as WidgetItem).Widget;
        }

        private void ButtonCancel_Click(object sender, EventArgs e)
        {
            // Clearing Result means a caller reading it after Cancel, or after Escape through
            // CancelButton, sees null.
            Result = null;
        }

        protected override void EnableDisable()
        {
            base.EnableDisable();

            // OK needs both a non-empty list and an actual selection.
            buttonOK.Enabled = listBoxWidgets.Items.Count > 0 && listBoxWidgets.SelectedIndex != -1;
            buttonCopyFormula.Enabled = !textBoxFormula.Text.IsNullOrWhiteSpace();
        }

        private void ListBoxWidgets_SelectedIndexChanged(object sender, EventArgs e)
        {
            EnableDisable();

            Widget widget = (listBoxWidgets.SelectedItem as WidgetItem).Widget;
            // Setting Text raises TextChanged, which runs EnableDisable again so the copy button
            // reflects the new formula.
            textBoxFormula.Text = widget.FormulaTemplateNew(ControlObjects.Functions.DataFormulaNew, widget.SchemaName);
        }

        private void textBoxFormula_TextChanged(object sender, EventArgs e)
        {
            EnableDisable();
        }

        private void listBoxWidgets_DoubleClick(object sender, EventArgs e)
        {
            if (listBoxWidgets.SelectedItems.Count == 0)
            {
                return;
            }

            // Double-click reuses the OK handler to set Result, then sets DialogResult and closes
            // itself because no button was clicked.
            ButtonOK_Click(sender, e);
            DialogResult = DialogResult.OK;
            Close();
        }

        #region Designer

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private IContainer components = null;

        private Button buttonOK;
        private Button buttonCancel;
        private ListBox listBoxWidgets;
        private TextBox textBoxFormula;
        private Button buttonCopyFormula;
        private Label labelMissingWidgets;
        private TableLayoutPanel tableLayoutPanel1;
        private TableLayoutPanel tableLayoutPanel2;
        private TableLayoutPanel tableLayoutPanel3;
        private Label labelFormula;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            buttonOK = new Button();
            buttonCancel = new Button();
            listBoxWidgets = new ListBox();
            textBoxFormula = new TextBox();
            buttonCopyFormula = new Button();
            labelMissingWidgets = new Label();
            tableLayoutPanel1 = new TableLayoutPanel();
            tableLayoutPanel2 = new TableLayoutPanel();
            tableLayoutPanel3 = new TableLayoutPanel();
            labelFormula = new Label();
            tableLayoutPanel1.SuspendLayout();
            tableLayoutPanel2.SuspendLayout();
            tableLayoutPanel3.SuspendLayout();
            SuspendLayout();
            // 
            // buttonOK
            // 
            buttonOK.DialogResult = DialogResult.OK;
            buttonOK.Location = new System.Drawing.Point(2, 2);
            buttonOK.Margin = new Padding(2);
            buttonOK.Name = "buttonOK";
            buttonOK.Size = new System.Drawing.Size(86, 45);
            buttonOK.TabIndex = 3;
            buttonOK.Text = "OK";
            buttonOK.UseVisualStyleBackColor = true;
            buttonOK.Click += ButtonOK_Click;
            // 
            // buttonCancel
            // 
            buttonCancel.DialogResult = DialogResult.Cancel;
            buttonCancel.Location = new System.Drawing.Point(92, 2);
            buttonCancel.Margin = new Padding(2);
            buttonCancel.Name = "buttonCancel";
            buttonCancel.Size = new System.Drawing.Size(86, 45);
            buttonCancel.TabIndex = 4;
            buttonCancel.Text = "Cancel";
            buttonCancel.UseVisualStyleBackColor = true;
            buttonCancel.Click += ButtonCancel_Click;
            // 
            // listBoxWidgets
            // 
            listBoxWidgets.Dock = DockStyle.Fill;
            listBoxWidgets.FormattingEnabled = true;
            listBoxWidgets.ItemHeight = 15;
            listBoxWidgets.Location = new System.Drawing.Point(2, 56);
            listBoxWidgets.Margin = new Padding(2);
            listBoxWidgets.Name = "listBoxWidgets";
            listBoxWidgets.Size = new System.Drawing.Size(266, 177);
            listBoxWidgets.TabIndex = 1;
            listBoxWidgets.SelectedIndexChanged += ListBoxWidgets_SelectedIndexChanged;
            listBoxWidgets.DoubleClick += listBoxWidgets_DoubleClick;
            // 
            // textBoxFormula
            // 
            textBoxFormula.Location = new System.Drawing.Point(96, 2);
            textBoxFormula.Margin = new Padding(2);
            textBoxFormula.Name = "textBoxFormula";
            textBoxFormula.Size = new System.Drawing.Size(172, 23);
            textBoxFormula.TabIndex = 2;
            textBoxFormula.TextChanged += textBoxFormula_TextChanged;
            // 
            // buttonCopyFormula
            // 
            buttonCopyFormula.Location = new System.Drawing.Point(182, 2);
            buttonCopyFormula.Margin = new Padding(2);
            buttonCopyFormula.Name = "buttonCopyFormula";
            buttonCopyFormula.Size = new System.Drawing.Size(86, 45);
            buttonCopyFormula.TabIndex = 5;
            buttonCopyFormula.Text = "Copy";
            buttonCopyFormula.UseVisualStyleBackColor = true;
            buttonCopyFormula.Click += ButtonCopyFormula_Click;
            // 
            // labelMissingWidgets
            // 
            labelMissingWidgets.Dock = DockStyle.Fill;
            labelMissingWidgets.ForeColor = System.Drawing.Color.Red;
            labelMissingWidgets.Location = new System.Drawing.Point(2, 0);
            labelMissingWidgets.Margin = new Padding(2, 0, 2, 0);
            labelMissingWidgets.Name = "labelMissingWidgets";
            labelMissingWidgets.Size = new System.Drawing.Size(266, 54);
            labelMissingWidgets.TabIndex = 6;
            labelMissingWidgets.Text = "Some widgets might not appear in the list until you click on the 'Refresh' button on the Talvezo ribbon.";
            // 
            // tableLayoutPanel1
            // 
            tableLayoutPanel1.ColumnCount = 1;
            tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            tableLayoutPanel1.Controls.Add(listBoxWidgets, 0, 1);
            tableLayoutPanel1.Controls.Add(labelMissingWidgets, 0, 0);
            tableLayoutPanel1.Location = new System.Drawing.Point(7, 12);
            tableLayoutPanel1.Name = "tableLayoutPanel1";
            tableLayoutPanel1.RowCount = 2;
            tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Percent, 23.07692F));
            tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Percent, 76.92308F));
            tableLayoutPanel1.Size = new System.Drawing.Size(270, 235);
            tableLayoutPanel1.TabIndex = 7;
            // 
            // tableLayoutPanel2
            // 
            tableLayoutPanel2.ColumnCount = 3;
            tableLayoutPanel2.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33334F));
            tableLayoutPanel2.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33334F));
            tableLayoutPanel2.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33334F));
            tableLayoutPanel2.Controls.Add(buttonOK, 0, 0);
            tableLayoutPanel2.Controls.Add(buttonCancel, 1, 0);
            tableLayoutPanel2.Controls.Add(buttonCopyFormula, 2, 0);
            tableLayoutPanel2.Location = new System.Drawing.Point(7, 294);
            tableLayoutPanel2.Name = "tableLayoutPanel2";
            tableLayoutPanel2.RowCount = 1;
            tableLayoutPanel2.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            tableLayoutPanel2.Size = new System.Drawing.Size(270, 55);
            tableLayoutPanel2.TabIndex = 8;
            // 
            // tableLayoutPanel3
            // 
            tableLayoutPanel3.ColumnCount = 2;
            tableLayoutPanel3.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 35F));
            tableLayoutPanel3.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 65F));
            tableLayoutPanel3.Controls.Add(textBoxFormula, 1, 0);
            tableLayoutPanel3.Controls.Add(labelFormula, 0, 0);
            tableLayoutPanel3.Location = new System.Drawing.Point(7, 253);
            tableLayoutPanel3.Name = "tableLayoutPanel3";
            tableLayoutPanel3.RowCount = 1;
            tableLayoutPanel3.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            tableLayoutPanel3.Size = new System.Drawing.Size(270, 35);
            tableLayoutPanel3.TabIndex = 12;
            // 
            // labelFormula
            // 
            labelFormula.AutoSize = true;
            labelFormula.Dock = DockStyle.Fill;
            labelFormula.Location = new System.Drawing.Point(3, 0);
            labelFormula.Name = "labelFormula";
            labelFormula.Size = new System.Drawing.Size(88, 35);
            labelFormula.TabIndex = 4;
            labelFormula.Text = "Formula:";
            // 
            // WidgetSelector
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            CancelButton = buttonCancel;
            ClientSize = new System.Drawing.Size(284, 361);
            Controls.Add(tableLayoutPanel3);
            Controls.Add(tableLayoutPanel2);
            Controls.Add(tableLayoutPanel1);
            Font = new System.Drawing.Font("Segoe UI", 9F);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            Margin = new Padding(2);
            Name = "WidgetSelector";
            StartPosition = FormStartPosition.CenterScreen;
            Text = "Select Report";
            Load += WidgetSelector_Load;
            tableLayoutPanel1.ResumeLayout(false);
            tableLayoutPanel2.ResumeLayout(false);
            tableLayoutPanel3.ResumeLayout(false);
            tableLayoutPanel3.PerformLayout();
            ResumeLayout(false);
        }

        #endregion
    }

    public class WidgetItem
    {
        public Widget Widget { get; set; }

        public override string ToString()
        {
            // The list box shows this text; for example, a widget with SchemaName Sales and
            // SchemaId 7 appears as "Sales 7".
            return $"{Widget.SchemaName} {Widget.SchemaId}";
        }
    }
}
