namespace AddinMenu.MenuHandlers.DrillDown
{
    partial class DrillDownSelector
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
            this.labelTable = new System.Windows.Forms.Label();
            this.comboBoxTable = new System.Windows.Forms.ComboBox();
            this.labelRowField = new System.Windows.Forms.Label();
            this.comboBoxRowField = new System.Windows.Forms.ComboBox();
            this.buttonOK = new System.Windows.Forms.Button();
            this.buttonCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // labelTable
            // 
            this.labelTable.Location = new System.Drawing.Point(12, 15);
            this.labelTable.Name = "labelTable";
            this.labelTable.Size = new System.Drawing.Size(80, 18);
            this.labelTable.Text = "Table:";
            // 
            // comboBoxTable
            // 
            this.comboBoxTable.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxTable.Location = new System.Drawing.Point(98, 12);
            this.comboBoxTable.Name = "comboBoxTable";
            this.comboBoxTable.Size = new System.Drawing.Size(274, 21);
            this.comboBoxTable.SelectedIndexChanged += new System.EventHandler(this.comboBoxTable_SelectedIndexChanged);
            // 
            // labelRowField
            // 
            this.labelRowField.Location = new System.Drawing.Point(12, 45);
            this.labelRowField.Name = "labelRowField";
            this.labelRowField.Size = new System.Drawing.Size(80, 18);
            this.labelRowField.Text = "Rows by:";
            // 
            // comboBoxRowField
            // 
            this.comboBoxRowField.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxRowField.Location = new System.Drawing.Point(98, 42);
            this.comboBoxRowField.Name = "comboBoxRowField";
            this.comboBoxRowField.Size = new System.Drawing.Size(274, 21);
            // 
            // buttonOK
            // 
            this.buttonOK.Location = new System.Drawing.Point(216, 80);
            this.buttonOK.Name = "buttonOK";
            this.buttonOK.Size = new System.Drawing.Size(75, 23);
            this.buttonOK.Text = "OK";
            this.buttonOK.Click += new System.EventHandler(this.buttonOK_Click);
            // 
            // buttonCancel
            // 
            this.buttonCancel.Location = new System.Drawing.Point(297, 80);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Size = new System.Drawing.Size(75, 23);
            this.buttonCancel.Text = "Cancel";
            this.buttonCancel.Click += new System.EventHandler(this.buttonCancel_Click);
            // 
            // DrillDownSelector
            // 
            this.AcceptButton = this.buttonOK;
            this.CancelButton = this.buttonCancel;
            this.ClientSize = new System.Drawing.Size(384, 115);
            this.Controls.Add(this.labelTable);
            this.Controls.Add(this.comboBoxTable);
            this.Controls.Add(this.labelRowField);
            this.Controls.Add(this.comboBoxRowField);
            this.Controls.Add(this.buttonOK);
            this.Controls.Add(this.buttonCancel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "DrillDownSelector";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Drill down by";
            this.ResumeLayout(false);
        }

        private System.Windows.Forms.Label labelTable;
        private System.Windows.Forms.ComboBox comboBoxTable;
        private System.Windows.Forms.Label labelRowField;
        private System.Windows.Forms.ComboBox comboBoxRowField;
        private System.Windows.Forms.Button buttonOK;
        private System.Windows.Forms.Button buttonCancel;
    }
}
