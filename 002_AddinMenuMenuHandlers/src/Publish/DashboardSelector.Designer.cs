using System;
using System.Windows.Forms;

namespace AddinMenu.MenuHandlers.Publish
{
    partial class DashboardSelector
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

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

        private System.Windows.Forms.ListBox listBoxDashboards;
        private System.Windows.Forms.Button buttonCreateWidget;
        private System.Windows.Forms.TextBox textBoxSearch;
        private System.Windows.Forms.Label labelSearch;
        private TableLayoutPanel tableLayoutPanelOKCancel;
        private TableLayoutPanel tableLayoutPanelSearch;
        private TableLayoutPanel tableLayoutPanelMain;
        private Button buttonNewDashboard;
        private Label labelStatus;
        private Label labelRange;
        private Button buttonRefresh;
        private TableLayoutPanel tableLayoutPanelNameRange;
        private Label labelName;
        private Button buttonCancel;
        private TextBox textBoxWidgetName;
        private TextBox textBoxAddress;
        private TableLayoutPanel tableLayoutPanelRefreshNew;
        private CheckBox checkBoxIsDataWidget;

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            listBoxDashboards = new ListBox();
            labelSearch = new Label();
            textBoxSearch = new TextBox();
            buttonCreateWidget = new Button();
            tableLayoutPanelOKCancel = new TableLayoutPanel();
            buttonCancel = new Button();
            buttonRefresh = new Button();
            buttonNewDashboard = new Button();
            tableLayoutPanelSearch = new TableLayoutPanel();
            tableLayoutPanelMain = new TableLayoutPanel();
            tableLayoutPanelNameRange = new TableLayoutPanel();
            labelName = new Label();
            textBoxWidgetName = new TextBox();
            labelRange = new Label();
            textBoxAddress = new TextBox();
            checkBoxIsDataWidget = new CheckBox();
            tableLayoutPanelRefreshNew = new TableLayoutPanel();
            labelStatus = new Label();
            tableLayoutPanelOKCancel.SuspendLayout();
            tableLayoutPanelSearch.SuspendLayout();
            tableLayoutPanelMain.SuspendLayout();
            tableLayoutPanelNameRange.SuspendLayout();
            tableLayoutPanelRefreshNew.SuspendLayout();
            SuspendLayout();
            // 
            // listBoxDashboards
            // 
            listBoxDashboards.Dock = DockStyle.Fill;
            listBoxDashboards.FormattingEnabled = true;
            listBoxDashboards.HorizontalScrollbar = true;
            listBoxDashboards.ItemHeight = 15;
            listBoxDashboards.Location = new System.Drawing.Point(2, 95);
            listBoxDashboards.Margin = new Padding(2);
            listBoxDashboards.Name = "listBoxDashboards";
            listBoxDashboards.Size = new System.Drawing.Size(298, 244);
            listBoxDashboards.TabIndex = 2;
            listBoxDashboards.SelectedIndexChanged += listBoxPublishItems_SelectedIndexChanged;
            // 
            // labelSearch
            // 
            labelSearch.AutoSize = true;
            labelSearch.Dock = DockStyle.Fill;
            labelSearch.Location = new System.Drawing.Point(2, 0);
            labelSearch.Margin = new Padding(2, 0, 2, 0);
            labelSearch.Name = "labelSearch";
            labelSearch.Size = new System.Drawing.Size(99, 45);
            labelSearch.TabIndex = 2;
            labelSearch.Text = "Search:";
            // 
            // textBoxSearch
            // 
            textBoxSearch.Dock = DockStyle.Fill;
            textBoxSearch.Location = new System.Drawing.Point(105, 2);
            textBoxSearch.Margin = new Padding(2);
            textBoxSearch.Name = "textBoxSearch";
            textBoxSearch.Size = new System.Drawing.Size(189, 23);
            textBoxSearch.TabIndex = 1;
            textBoxSearch.TextChanged += textBoxSearch_TextChanged;
            // 
            // buttonCreateWidget
            // 
            buttonCreateWidget.AutoSize = true;
            buttonCreateWidget.DialogResult = DialogResult.OK;
            buttonCreateWidget.Dock = DockStyle.Fill;
            buttonCreateWidget.Location = new System.Drawing.Point(172, 2);
            buttonCreateWidget.Margin = new Padding(2);
            buttonCreateWidget.Name = "buttonCreateWidget";
            buttonCreateWidget.Size = new System.Drawing.Size(122, 47);
            buttonCreateWidget.TabIndex = 4;
            buttonCreateWidget.Text = "Publish to Dashboard";
            buttonCreateWidget.UseVisualStyleBackColor = true;
            buttonCreateWidget.Click += buttonCreateWidget_Click;
            // 
            // tableLayoutPanelOKCancel
            // 
            tableLayoutPanelOKCancel.ColumnCount = 3;
            tableLayoutPanelOKCancel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 42.09767F));
            tableLayoutPanelOKCancel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 15.80467F));
            tableLayoutPanelOKCancel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 42.09767F));
            tableLayoutPanelOKCancel.Controls.Add(buttonCreateWidget, 2, 0);
            tableLayoutPanelOKCancel.Controls.Add(buttonCancel, 0, 0);
            tableLayoutPanelOKCancel.Dock = DockStyle.Fill;
            tableLayoutPanelOKCancel.Location = new System.Drawing.Point(3, 492);
            tableLayoutPanelOKCancel.Name = "tableLayoutPanelOKCancel";
            tableLayoutPanelOKCancel.RowCount = 1;
            tableLayoutPanelOKCancel.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            tableLayoutPanelOKCancel.Size = new System.Drawing.Size(296, 51);
            tableLayoutPanelOKCancel.TabIndex = 13;
            // 
            // buttonCancel
            // 
            buttonCancel.DialogResult = DialogResult.Cancel;
            buttonCancel.Dock = DockStyle.Fill;
            buttonCancel.Location = new System.Drawing.Point(3, 3);
            buttonCancel.Name = "buttonCancel";
            buttonCancel.Size = new System.Drawing.Size(118, 45);
            buttonCancel.TabIndex = 8;
            buttonCancel.Text = "Cancel";
            buttonCancel.UseVisualStyleBackColor = true;
            buttonCancel.Click += buttonCancel_Click;
            // 
            // buttonRefresh
            // 
            buttonRefresh.Dock = DockStyle.Fill;
            buttonRefresh.Location = new System.Drawing.Point(3, 3);
            buttonRefresh.Name = "buttonRefresh";
            buttonRefresh.Size = new System.Drawing.Size(120, 54);
            buttonRefresh.TabIndex = 7;
            buttonRefresh.Text = "Refresh List";
            buttonRefresh.UseVisualStyleBackColor = true;
            buttonRefresh.Click += buttonRefresh_Click;
            // 
            // buttonNewDashboard
            // 
            buttonNewDashboard.AutoSize = true;
            buttonNewDashboard.Dock = DockStyle.Fill;
            buttonNewDashboard.Location = new System.Drawing.Point(171, 3);
            buttonNewDashboard.Name = "buttonNewDashboard";
            buttonNewDashboard.Size = new System.Drawing.Size(122, 54);
            buttonNewDashboard.TabIndex = 6;
            buttonNewDashboard.Text = "+Add New Dashboard";
            buttonNewDashboard.UseVisualStyleBackColor = true;
            buttonNewDashboard.Click += buttonNewDashboard_Click;
            // 
            // tableLayoutPanelSearch
            // 
            tableLayoutPanelSearch.ColumnCount = 2;
            tableLayoutPanelSearch.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 35F));
            tableLayoutPanelSearch.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 65F));
            tableLayoutPanelSearch.Controls.Add(labelSearch, 0, 0);
            tableLayoutPanelSearch.Controls.Add(textBoxSearch, 1, 0);
            tableLayoutPanelSearch.Dock = DockStyle.Fill;
            tableLayoutPanelSearch.Location = new System.Drawing.Point(3, 45);
            tableLayoutPanelSearch.Name = "tableLayoutPanelSearch";
            tableLayoutPanelSearch.RowCount = 1;
            tableLayoutPanelSearch.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            tableLayoutPanelSearch.Size = new System.Drawing.Size(296, 45);
            tableLayoutPanelSearch.TabIndex = 14;
            // 
            // tableLayoutPanelMain
            // 
            tableLayoutPanelMain.ColumnCount = 1;
            tableLayoutPanelMain.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            tableLayoutPanelMain.Controls.Add(tableLayoutPanelNameRange, 0, 4);
            tableLayoutPanelMain.Controls.Add(tableLayoutPanelOKCancel, 0, 5);
            tableLayoutPanelMain.Controls.Add(listBoxDashboards, 0, 2);
            tableLayoutPanelMain.Controls.Add(tableLayoutPanelRefreshNew, 0, 3);
            tableLayoutPanelMain.Controls.Add(tableLayoutPanelSearch, 0, 1);
            tableLayoutPanelMain.Controls.Add(labelStatus, 0, 0);
            tableLayoutPanelMain.Location = new System.Drawing.Point(6, 6);
            tableLayoutPanelMain.Name = "tableLayoutPanelMain";
            tableLayoutPanelMain.RowCount = 6;
            tableLayoutPanelMain.RowStyles.Add(new RowStyle(SizeType.Percent, 7.842769F));
            tableLayoutPanelMain.RowStyles.Add(new RowStyle(SizeType.Percent, 9.411323F));
            tableLayoutPanelMain.RowStyles.Add(new RowStyle(SizeType.Percent, 45.48804F));
            tableLayoutPanelMain.RowStyles.Add(new RowStyle(SizeType.Percent, 12.15943F));
            tableLayoutPanelMain.RowStyles.Add(new RowStyle(SizeType.Percent, 15.16691F));
            tableLayoutPanelMain.RowStyles.Add(new RowStyle(SizeType.Percent, 9.931528F));
            tableLayoutPanelMain.Size = new System.Drawing.Size(302, 546);
            tableLayoutPanelMain.TabIndex = 15;
            // 
            // tableLayoutPanelNameRange
            // 
            tableLayoutPanelNameRange.ColumnCount = 2;
            tableLayoutPanelNameRange.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 21.05263F));
            tableLayoutPanelNameRange.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 78.94737F));
            tableLayoutPanelNameRange.Controls.Add(labelName, 0, 0);
            tableLayoutPanelNameRange.Controls.Add(textBoxWidgetName, 1, 0);
            tableLayoutPanelNameRange.Controls.Add(labelRange, 0, 1);
            tableLayoutPanelNameRange.Controls.Add(textBoxAddress, 1, 1);
            tableLayoutPanelNameRange.Controls.Add(checkBoxIsDataWidget, 1, 2);
            tableLayoutPanelNameRange.Dock = DockStyle.Fill;
            tableLayoutPanelNameRange.Location = new System.Drawing.Point(3, 410);
            tableLayoutPanelNameRange.Name = "tableLayoutPanelNameRange";
            tableLayoutPanelNameRange.RowCount = 3;
            tableLayoutPanelNameRange.RowStyles.Add(new RowStyle(SizeType.Percent, 33.33334F));
            tableLayoutPanelNameRange.RowStyles.Add(new RowStyle(SizeType.Percent, 33.33334F));
            tableLayoutPanelNameRange.RowStyles.Add(new RowStyle(SizeType.Percent, 33.33334F));
            tableLayoutPanelNameRange.Size = new System.Drawing.Size(296, 76);
            tableLayoutPanelNameRange.TabIndex = 16;
            // 
            // labelName
            // 
            labelName.AutoSize = true;
            labelName.Dock = DockStyle.Fill;
            labelName.Location = new System.Drawing.Point(3, 0);
            labelName.Name = "labelName";
            labelName.Size = new System.Drawing.Size(56, 25);
            labelName.TabIndex = 0;
            labelName.Text = "Name:";
            // 
            // textBoxWidgetName
            // 
            textBoxWidgetName.Location = new System.Drawing.Point(65, 3);
            textBoxWidgetName.Name = "textBoxWidgetName";
            textBoxWidgetName.Size = new System.Drawing.Size(213, 23);
            textBoxWidgetName.TabIndex = 7;
            textBoxWidgetName.TextChanged += textBoxWidgetName_TextChanged;
            // 
            // labelRange
            // 
            labelRange.AutoSize = true;
            labelRange.Dock = DockStyle.Fill;
            labelRange.Location = new System.Drawing.Point(3, 25);
            labelRange.Name = "labelRange";
            labelRange.Size = new System.Drawing.Size(56, 25);
            labelRange.TabIndex = 25;
            labelRange.Text = "Range:";
            // 
            // textBoxAddress
            // 
            textBoxAddress.Location = new System.Drawing.Point(65, 28);
            textBoxAddress.Name = "textBoxAddress";
            textBoxAddress.ReadOnly = true;
            textBoxAddress.Size = new System.Drawing.Size(213, 23);
            textBoxAddress.TabIndex = 26;
            // 
            // checkBoxIsDataWidget
            // 
            checkBoxIsDataWidget.AutoSize = true;
            checkBoxIsDataWidget.Location = new System.Drawing.Point(65, 53);
            checkBoxIsDataWidget.Name = "checkBoxIsDataWidget";
            checkBoxIsDataWidget.Size = new System.Drawing.Size(91, 19);
            checkBoxIsDataWidget.TabIndex = 27;
            checkBoxIsDataWidget.Text = "Data Widget";
            checkBoxIsDataWidget.UseVisualStyleBackColor = true;
            checkBoxIsDataWidget.Visible = false;
            // 
            // tableLayoutPanelRefreshNew
            // 
            tableLayoutPanelRefreshNew.ColumnCount = 3;
            tableLayoutPanelRefreshNew.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 42.78676F));
            tableLayoutPanelRefreshNew.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 14.38859F));
            tableLayoutPanelRefreshNew.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 42.82466F));
            tableLayoutPanelRefreshNew.Controls.Add(buttonRefresh, 0, 0);
            tableLayoutPanelRefreshNew.Controls.Add(buttonNewDashboard, 2, 0);
            tableLayoutPanelRefreshNew.Dock = DockStyle.Fill;
            tableLayoutPanelRefreshNew.Location = new System.Drawing.Point(3, 344);
            tableLayoutPanelRefreshNew.Name = "tableLayoutPanelRefreshNew";
            tableLayoutPanelRefreshNew.RowCount = 1;
            tableLayoutPanelRefreshNew.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            tableLayoutPanelRefreshNew.Size = new System.Drawing.Size(296, 60);
            tableLayoutPanelRefreshNew.TabIndex = 25;
            // 
            // labelStatus
            // 
            labelStatus.Dock = DockStyle.Fill;
            labelStatus.ForeColor = System.Drawing.SystemColors.HotTrack;
            labelStatus.Location = new System.Drawing.Point(2, 0);
            labelStatus.Margin = new Padding(2, 0, 2, 0);
            labelStatus.Name = "labelStatus";
            labelStatus.Size = new System.Drawing.Size(298, 42);
            labelStatus.TabIndex = 24;
            labelStatus.Text = "labelStatus";
            // 
            // DashboardSelector
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new System.Drawing.Size(317, 555);
            Controls.Add(tableLayoutPanelMain);
            Font = new System.Drawing.Font("Segoe UI", 9F);
            Margin = new Padding(2);
            Name = "DashboardSelector";
            StartPosition = FormStartPosition.CenterParent;
            Text = "Dashboards";
            FormClosed += DashboardSelector_Closed;
            Load += PublishSelector_Load;
            tableLayoutPanelOKCancel.ResumeLayout(false);
            tableLayoutPanelOKCancel.PerformLayout();
            tableLayoutPanelSearch.ResumeLayout(false);
            tableLayoutPanelSearch.PerformLayout();
            tableLayoutPanelMain.ResumeLayout(false);
            tableLayoutPanelNameRange.ResumeLayout(false);
            tableLayoutPanelNameRange.PerformLayout();
            tableLayoutPanelRefreshNew.ResumeLayout(false);
            tableLayoutPanelRefreshNew.PerformLayout();
            ResumeLayout(false);

        }

        #endregion
    }
}
