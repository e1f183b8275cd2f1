using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinManagers;
using AddinUI;
using DotNetUtils;
using Talvezo.DotNet.WinUtils;
using System;
using System.Drawing;
using System.Windows.Forms;

namespace AddinMenu.MenuHandlers.Publish
{
    public class NewDashboard : AddinBaseForm<EmptyClass,EmptyClasses>
    {
        private System.ComponentModel.IContainer components = null;
        private TableLayoutPanel tableLayoutPanel2;
        private Button buttonOK;
        private Button buttonCancel;
        private TableLayoutPanel tableLayoutPanel1;
        private TextBox textBoxNewName;
        private Label label1;

        public NewDashboard()
        {
            InitializeComponent();
        }

        public Dashboard Result { get; set; }

        private async void buttonOK_Click(object sender, EventArgs args)
        {
            DialogResult = DialogResult.None;

            try
            {
                var analytics = new AnalyticsDataExcel(AnalyticsConstants.ADD_PUBLISH_ITEM_DASHBOARD, Context);
                ControlObjects.API.SendTrackAnalytics(analytics, Context.Cts.Token);
                await Context.UI.BeginOperation(true, true, Context.Cts, "Creating dashboard").ConfigureAwait(false);
                await Context.UI.SynchronizationContext;
                (Dashboard, MultiParamResultHttp) result = await ControlObjects.PublishObjectsAPI.CreateDashboard(Context, new DashboardInput
                {
                    name = textBoxNewName.Text
                },analytics);
                if (result.Item1 != null)
                {
                    DialogResult = DialogResult.OK;
                    Result = result.Item1;
                }
            }
            catch (Exception e)
            {
                ControlObjects.Alerts.ErrorMessage(ExceptionUtils.LogExceptionError(e, "Error creating dashboard"));
            }
            finally
            {
                Context.UI.EndOperation();
            }

        }

        private void buttonCancel_Click(object sender, EventArgs e)
        {

        }

        private void NewDashboard_Load(object sender, EventArgs e)
        {
            Init(null);
        }

        protected override void EnableDisable()
        {
            base.EnableDisable();
            
            buttonOK.Enabled = !textBoxNewName.Text.IsNullOrWhiteSpace();
        }

        private void textBoxNewName_TextChanged(object sender, EventArgs e)
        {
            EnableDisable();
        }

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
            this.tableLayoutPanel2 = new TableLayoutPanel();
            this.buttonOK = new Button();
            this.buttonCancel = new Button();
            this.tableLayoutPanel1 = new TableLayoutPanel();
            this.textBoxNewName = new TextBox();
            this.label1 = new Label();
            this.tableLayoutPanel2.SuspendLayout();
            this.tableLayoutPanel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // tableLayoutPanel2
            // 
            this.tableLayoutPanel2.ColumnCount = 4;
            this.tableLayoutPanel2.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25F));
            this.tableLayoutPanel2.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25F));
            this.tableLayoutPanel2.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25F));
            this.tableLayoutPanel2.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25F));
            this.tableLayoutPanel2.Controls.Add(this.buttonOK, 1, 0);
            this.tableLayoutPanel2.Controls.Add(this.buttonCancel, 2, 0);
            this.tableLayoutPanel2.Location = new Point(7, 78);
            this.tableLayoutPanel2.Name = "tableLayoutPanel2";
            this.tableLayoutPanel2.RowCount = 1;
            this.tableLayoutPanel2.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            this.tableLayoutPanel2.Size = new Size(270, 50);
            this.tableLayoutPanel2.TabIndex = 14;
            // 
            // buttonOK
            // 
            this.buttonOK.DialogResult = DialogResult.OK;
            this.buttonOK.Font = new Font("Segoe UI", 9F);
            this.buttonOK.Location = new Point(69, 2);
            this.buttonOK.Margin = new Padding(2);
            this.buttonOK.Name = "buttonOK";
            this.buttonOK.Size = new Size(63, 39);
            this.buttonOK.TabIndex = 2;
            this.buttonOK.Text = "OK";
            this.buttonOK.UseVisualStyleBackColor = true;
            this.buttonOK.Click += new EventHandler(this.buttonOK_Click);
            // 
            // buttonCancel
            // 
            this.buttonCancel.DialogResult = DialogResult.Cancel;
            this.buttonCancel.Font = new Font("Segoe UI", 9F);
            this.buttonCancel.Location = new Point(136, 2);
            this.buttonCancel.Margin = new Padding(2);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Size = new Size(63, 39);
            this.buttonCancel.TabIndex = 3;
            this.buttonCancel.Text = "Cancel";
            this.buttonCancel.UseVisualStyleBackColor = true;
            this.buttonCancel.Click += new EventHandler(this.buttonCancel_Click);
            // 
            // tableLayoutPanel1
            // 
            this.tableLayoutPanel1.ColumnCount = 1;
            this.tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            this.tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 20F));
            this.tableLayoutPanel1.Controls.Add(this.textBoxNewName, 0, 0);
            this.tableLayoutPanel1.Location = new Point(7, 37);
            this.tableLayoutPanel1.Name = "tableLayoutPanel1";
            this.tableLayoutPanel1.RowCount = 1;
            this.tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            this.tableLayoutPanel1.Size = new Size(270, 35);
            this.tableLayoutPanel1.TabIndex = 16;
            // 
            // textBoxNewName
            // 
            this.textBoxNewName.Dock = DockStyle.Top;
            this.textBoxNewName.Location = new Point(2, 2);
            this.textBoxNewName.Margin = new Padding(2);
            this.textBoxNewName.MaxLength = 24;
            this.textBoxNewName.Name = "textBoxNewName";
            this.textBoxNewName.Size = new Size(266, 20);
            this.textBoxNewName.TabIndex = 1;
            this.textBoxNewName.TextChanged += new EventHandler(this.textBoxNewName_TextChanged);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new Point(8, 13);
            this.label1.Margin = new Padding(2, 0, 2, 0);
            this.label1.Name = "label1";
            this.label1.Size = new Size(91, 13);
            this.label1.TabIndex = 15;
            this.label1.Text = "Dashboard name:";
            // 
            // NewDashboard
            // 
            this.AutoScaleDimensions = new SizeF(96F, 96F);
            this.AutoScaleMode = AutoScaleMode.Dpi;
            this.ClientSize = new Size(284, 134);
            this.Controls.Add(this.tableLayoutPanel1);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.tableLayoutPanel2);
            this.Name = "NewDashboard";
            this.Text = "Add New Dashboard";
            this.Load += new EventHandler(this.NewDashboard_Load);
            this.tableLayoutPanel2.ResumeLayout(false);
            this.tableLayoutPanel1.ResumeLayout(false);
            this.tableLayoutPanel1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
