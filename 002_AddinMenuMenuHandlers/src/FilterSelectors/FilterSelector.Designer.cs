namespace AddinMenu.MenuHandlers.FilterSelectors
{
    partial class FilterSelector
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.comboBoxFilters = new System.Windows.Forms.ComboBox();
            this.textBoxSearch = new System.Windows.Forms.TextBox();
            this.checkBoxSelectAll = new System.Windows.Forms.CheckBox();
            this.filterDataView = new AddinMenu.MenuHandlers.FilterSelectors.FilterDataView();
            this.labelSelection = new System.Windows.Forms.Label();
            this.checkBoxIncludeNull = new System.Windows.Forms.CheckBox();
            this.checkBoxDisplayInRibbon = new System.Windows.Forms.CheckBox();
            this.textBoxCustomName = new System.Windows.Forms.TextBox();
            this.checkBoxListOnly = new System.Windows.Forms.CheckBox();
            this.checkBoxSaveAsValues = new System.Windows.Forms.CheckBox();
            this.checkBoxSaveToPdf = new System.Windows.Forms.CheckBox();
            this.checkBoxKeepDynamicRange = new System.Windows.Forms.CheckBox();
            this.buttonOK = new System.Windows.Forms.Button();
            this.buttonCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // comboBoxFilters
            // 
            this.comboBoxFilters.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxFilters.Location = new System.Drawing.Point(12, 12);
            this.comboBoxFilters.Name = "comboBoxFilters";
            this.comboBoxFilters.Size = new System.Drawing.Size(360, 21);
            // 
            // textBoxSearch
            // 
            this.textBoxSearch.Location = new System.Drawing.Point(12, 39);
            this.textBoxSearch.Name = "textBoxSearch";
            this.textBoxSearch.Size = new System.Drawing.Size(360, 20);
            this.textBoxSearch.TextChanged += new System.EventHandler(this.textBoxSearch_TextChanged);
            // 
            // checkBoxSelectAll
            // 
            this.checkBoxSelectAll.Checked = true;
            this.checkBoxSelectAll.Location = new System.Drawing.Point(12, 65);
            this.checkBoxSelectAll.Name = "checkBoxSelectAll";
            this.checkBoxSelectAll.Size = new System.Drawing.Size(180, 20);
            this.checkBoxSelectAll.Text = "Select all";
            this.checkBoxSelectAll.CheckedChanged += new System.EventHandler(this.checkBoxSelectAll_CheckedChanged);
            // 
            // filterDataView
            // 
            this.filterDataView.Location = new System.Drawing.Point(12, 91);
            this.filterDataView.Name = "filterDataView";
            this.filterDataView.Size = new System.Drawing.Size(360, 240);
            // 
            // labelSelection
            // 
            this.labelSelection.Location = new System.Drawing.Point(12, 334);
            this.labelSelection.Name = "labelSelection";
            this.labelSelection.Size = new System.Drawing.Size(360, 18);
            // 
            // checkBoxIncludeNull
            // 
            this.checkBoxIncludeNull.Location = new System.Drawing.Point(12, 355);
            this.checkBoxIncludeNull.Name = "checkBoxIncludeNull";
            this.checkBoxIncludeNull.Size = new System.Drawing.Size(180, 20);
            this.checkBoxIncludeNull.Text = "Include empty values";
            // 
            // checkBoxDisplayInRibbon
            // 
            this.checkBoxDisplayInRibbon.Location = new System.Drawing.Point(12, 378);
            this.checkBoxDisplayInRibbon.Name = "checkBoxDisplayInRibbon";
            this.checkBoxDisplayInRibbon.Size = new System.Drawing.Size(140, 20);
            this.checkBoxDisplayInRibbon.Text = "Show in ribbon as";
            // 
            // textBoxCustomName
            // 
            this.textBoxCustomName.Location = new System.Drawing.Point(158, 377);
            this.textBoxCustomName.Name = "textBoxCustomName";
            this.textBoxCustomName.Size = new System.Drawing.Size(214, 20);
            // 
            // checkBoxListOnly
            // 
            this.checkBoxListOnly.Location = new System.Drawing.Point(12, 401);
            this.checkBoxListOnly.Name = "checkBoxListOnly";
            this.checkBoxListOnly.Size = new System.Drawing.Size(180, 20);
            this.checkBoxListOnly.Text = "List only";
            // 
            // checkBoxSaveAsValues
            // 
            this.checkBoxSaveAsValues.Location = new System.Drawing.Point(12, 378);
            this.checkBoxSaveAsValues.Name = "checkBoxSaveAsValues";
            this.checkBoxSaveAsValues.Size = new System.Drawing.Size(120, 20);
            this.checkBoxSaveAsValues.Text = "Save as values";
            // 
            // checkBoxSaveToPdf
            // 
            this.checkBoxSaveToPdf.Location = new System.Drawing.Point(138, 378);
            this.checkBoxSaveToPdf.Name = "checkBoxSaveToPdf";
            this.checkBoxSaveToPdf.Size = new System.Drawing.Size(100, 20);
            this.checkBoxSaveToPdf.Text = "Save to PDF";
            // 
            // checkBoxKeepDynamicRange
            // 
            this.checkBoxKeepDynamicRange.Location = new System.Drawing.Point(244, 378);
            this.checkBoxKeepDynamicRange.Name = "checkBoxKeepDynamicRange";
            this.checkBoxKeepDynamicRange.Size = new System.Drawing.Size(128, 20);
            this.checkBoxKeepDynamicRange.Text = "Keep dynamic ranges";
            // 
            // buttonOK
            // 
            this.buttonOK.Location = new System.Drawing.Point(216, 430);
            this.buttonOK.Name = "buttonOK";
            this.buttonOK.Size = new System.Drawing.Size(75, 23);
            this.buttonOK.Text = "OK";
            this.buttonOK.Click += new System.EventHandler(this.buttonOK_Click);
            // 
            // buttonCancel
            // 
            this.buttonCancel.Location = new System.Drawing.Point(297, 430);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Size = new System.Drawing.Size(75, 23);
            this.buttonCancel.Text = "Cancel";
            this.buttonCancel.Click += new System.EventHandler(this.buttonCancel_Click);
            // 
            // FilterSelector
            // 
            this.AcceptButton = this.buttonOK;
            this.CancelButton = this.buttonCancel;
            this.ClientSize = new System.Drawing.Size(384, 465);
            this.Controls.Add(this.comboBoxFilters);
            this.Controls.Add(this.textBoxSearch);
            this.Controls.Add(this.checkBoxSelectAll);
            this.Controls.Add(this.filterDataView);
            this.Controls.Add(this.labelSelection);
            this.Controls.Add(this.checkBoxIncludeNull);
            this.Controls.Add(this.checkBoxDisplayInRibbon);
            this.Controls.Add(this.textBoxCustomName);
            this.Controls.Add(this.checkBoxListOnly);
            this.Controls.Add(this.checkBoxSaveAsValues);
            this.Controls.Add(this.checkBoxSaveToPdf);
            this.Controls.Add(this.checkBoxKeepDynamicRange);
            this.Controls.Add(this.buttonOK);
            this.Controls.Add(this.buttonCancel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FilterSelector";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.ComboBox comboBoxFilters;
        private System.Windows.Forms.TextBox textBoxSearch;
        private System.Windows.Forms.CheckBox checkBoxSelectAll;
        private FilterDataView filterDataView;
        private System.Windows.Forms.Label labelSelection;
        private System.Windows.Forms.CheckBox checkBoxIncludeNull;
        private System.Windows.Forms.CheckBox checkBoxDisplayInRibbon;
        private System.Windows.Forms.TextBox textBoxCustomName;
        private System.Windows.Forms.CheckBox checkBoxListOnly;
        private System.Windows.Forms.CheckBox checkBoxSaveAsValues;
        private System.Windows.Forms.CheckBox checkBoxSaveToPdf;
        private System.Windows.Forms.CheckBox checkBoxKeepDynamicRange;
        private System.Windows.Forms.Button buttonOK;
        private System.Windows.Forms.Button buttonCancel;
    }
}
