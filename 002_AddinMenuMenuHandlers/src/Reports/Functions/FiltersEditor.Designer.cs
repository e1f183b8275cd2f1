using System.Windows.Forms;

namespace AddinMenu.MenuHandlers.Reports.Functions
{
    partial class FiltersEditor
    {
        private System.ComponentModel.IContainer components = null;
        private Label labelSubtitle;

        private Button buttonAddFilter;
        private Button buttonDeleteFilter;
        private Button buttonEditFilter;
        private Label labelStatus;
        private Button buttonRefresh;
        private TableLayoutPanel tableLayoutPanel1;
        private ListBox listBoxCurrentFilters;
        private TableLayoutPanel tableLayoutPanel2;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            labelSubtitle = new Label();
            buttonAddFilter = new Button();
            buttonDeleteFilter = new Button();
            buttonEditFilter = new Button();
            labelStatus = new Label();
            buttonRefresh = new Button();
            tableLayoutPanel1 = new TableLayoutPanel();
            listBoxCurrentFilters = new ListBox();
            tableLayoutPanel2 = new TableLayoutPanel();
            tableLayoutPanel1.SuspendLayout();
            tableLayoutPanel2.SuspendLayout();
            SuspendLayout();
            // 
            // labelSubtitle
            // 
            labelSubtitle.AutoSize = true;
            labelSubtitle.Dock = DockStyle.Fill;
            labelSubtitle.Location = new System.Drawing.Point(2, 0);
            labelSubtitle.Margin = new Padding(2, 0, 2, 0);
            labelSubtitle.Name = "labelSubtitle";
            labelSubtitle.Size = new System.Drawing.Size(266, 30);
            labelSubtitle.TabIndex = 11;
            labelSubtitle.Text = "Current Filters:";
            // 
            // buttonAddFilter
            // 
            buttonAddFilter.Location = new System.Drawing.Point(2, 2);
            buttonAddFilter.Margin = new Padding(2, 2, 2, 2);
            buttonAddFilter.Name = "buttonAddFilter";
            buttonAddFilter.Size = new System.Drawing.Size(63, 42);
            buttonAddFilter.TabIndex = 2;
            buttonAddFilter.Text = "Add";
            buttonAddFilter.UseVisualStyleBackColor = true;
            buttonAddFilter.Click += buttonAddFilter_Click;
            // 
            // buttonDeleteFilter
            // 
            buttonDeleteFilter.Location = new System.Drawing.Point(136, 2);
            buttonDeleteFilter.Margin = new Padding(2, 2, 2, 2);
            buttonDeleteFilter.Name = "buttonDeleteFilter";
            buttonDeleteFilter.Size = new System.Drawing.Size(63, 42);
            buttonDeleteFilter.TabIndex = 4;
            buttonDeleteFilter.Text = "Delete";
            buttonDeleteFilter.UseVisualStyleBackColor = true;
            buttonDeleteFilter.Click += buttonDeleteFilter_Click;
            // 
            // buttonEditFilter
            // 
            buttonEditFilter.Location = new System.Drawing.Point(69, 2);
            buttonEditFilter.Margin = new Padding(2, 2, 2, 2);
            buttonEditFilter.Name = "buttonEditFilter";
            buttonEditFilter.Size = new System.Drawing.Size(63, 42);
            buttonEditFilter.TabIndex = 3;
            buttonEditFilter.Text = "Edit";
            buttonEditFilter.UseVisualStyleBackColor = true;
            buttonEditFilter.Click += buttonEdit_Click;
            // 
            // labelStatus
            // 
            labelStatus.Dock = DockStyle.Fill;
            labelStatus.ForeColor = System.Drawing.SystemColors.HotTrack;
            labelStatus.Location = new System.Drawing.Point(2, 254);
            labelStatus.Margin = new Padding(2, 0, 2, 0);
            labelStatus.Name = "labelStatus";
            labelStatus.Size = new System.Drawing.Size(266, 31);
            labelStatus.TabIndex = 22;
            labelStatus.Text = "labelStatus";
            // 
            // buttonRefresh
            // 
            buttonRefresh.Location = new System.Drawing.Point(203, 2);
            buttonRefresh.Margin = new Padding(2, 2, 2, 2);
            buttonRefresh.Name = "buttonRefresh";
            buttonRefresh.Size = new System.Drawing.Size(65, 42);
            buttonRefresh.TabIndex = 4;
            buttonRefresh.Text = "Refresh";
            buttonRefresh.UseVisualStyleBackColor = true;
            buttonRefresh.Click += buttonRefresh_Click;
            // 
            // tableLayoutPanel1
            // 
            tableLayoutPanel1.ColumnCount = 4;
            tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25F));
            tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25F));
            tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25F));
            tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25F));
            tableLayoutPanel1.Controls.Add(buttonAddFilter, 0, 0);
            tableLayoutPanel1.Controls.Add(buttonEditFilter, 1, 0);
            tableLayoutPanel1.Controls.Add(buttonRefresh, 3, 0);
            tableLayoutPanel1.Controls.Add(buttonDeleteFilter, 2, 0);
            tableLayoutPanel1.Location = new System.Drawing.Point(7, 303);
            tableLayoutPanel1.Name = "tableLayoutPanel1";
            tableLayoutPanel1.RowCount = 1;
            tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            tableLayoutPanel1.Size = new System.Drawing.Size(270, 46);
            tableLayoutPanel1.TabIndex = 27;
            // 
            // listBoxCurrentFilters
            // 
            listBoxCurrentFilters.Dock = DockStyle.Fill;
            listBoxCurrentFilters.FormattingEnabled = true;
            listBoxCurrentFilters.ItemHeight = 15;
            listBoxCurrentFilters.Location = new System.Drawing.Point(2, 32);
            listBoxCurrentFilters.Margin = new Padding(2, 2, 2, 2);
            listBoxCurrentFilters.Name = "listBoxCurrentFilters";
            listBoxCurrentFilters.Size = new System.Drawing.Size(266, 220);
            listBoxCurrentFilters.TabIndex = 1;
            listBoxCurrentFilters.SelectedIndexChanged += listBoxCurrentFilters_SelectedIndexChanged;
            // 
            // tableLayoutPanel2
            // 
            tableLayoutPanel2.ColumnCount = 1;
            tableLayoutPanel2.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            tableLayoutPanel2.Controls.Add(labelStatus, 0, 2);
            tableLayoutPanel2.Controls.Add(listBoxCurrentFilters, 0, 1);
            tableLayoutPanel2.Controls.Add(labelSubtitle, 0, 0);
            tableLayoutPanel2.Location = new System.Drawing.Point(7, 12);
            tableLayoutPanel2.Name = "tableLayoutPanel2";
            tableLayoutPanel2.RowCount = 3;
            tableLayoutPanel2.RowStyles.Add(new RowStyle(SizeType.Percent, 10.5263157F));
            tableLayoutPanel2.RowStyles.Add(new RowStyle(SizeType.Percent, 78.94736F));
            tableLayoutPanel2.RowStyles.Add(new RowStyle(SizeType.Percent, 10.5263157F));
            tableLayoutPanel2.Size = new System.Drawing.Size(270, 285);
            tableLayoutPanel2.TabIndex = 29;
            // 
            // FiltersEditor
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new System.Drawing.Size(284, 361);
            Controls.Add(tableLayoutPanel2);
            Controls.Add(tableLayoutPanel1);
            Font = new System.Drawing.Font("Segoe UI", 9F);
            Margin = new Padding(2, 2, 2, 2);
            Name = "FiltersEditor";
            ShowIcon = false;
            Text = "Manage Filters";
            Load += FavoritesEditor_Load;
            tableLayoutPanel1.ResumeLayout(false);
            tableLayoutPanel2.ResumeLayout(false);
            tableLayoutPanel2.PerformLayout();
            ResumeLayout(false);
        }

        #endregion
    }
}
