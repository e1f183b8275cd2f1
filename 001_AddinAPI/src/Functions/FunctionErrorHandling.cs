/*
 * Error dialog for a spreadsheet function. It shows a message whose clickable part comes from the
 * supplied FunctionErrorMessage. Clicking the link asks the external app to manage the current
 * file's function widgets for the stored function id, then closes the dialog.
 */
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Widgets;
using AddinUI;
using Talvezo.DotNet.WinUtils;
using DotNetUtils;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace AddinAPI.Functions
{
    public class FunctionErrorHandling : AddinBaseForm<EmptyClass, EmptyClasses>
    {
        private readonly int _functionId;

        private IContainer components;
        private TableLayoutPanel tableLayoutPanel1;
        private Button button1;
        private LinkLabel linkLabel1;
        private PictureBox pictureBox1;

        /// <summary>
        /// Text and link area come from the same name and id, so the link range matches the
        /// formatted message.
        /// </summary>
        public FunctionErrorHandling(int functionId, string functionName, FunctionErrorMessage errorMessage)
        {
            InitializeComponent();

            var formattedMessage = errorMessage.GetFormattedMessage(functionName, functionId);
            var linkArea = errorMessage.GetLinkArea(functionName, functionId);

            this.linkLabel1.Text = formattedMessage;
            this.linkLabel1.LinkArea = linkArea;

            _functionId = functionId;
        }

        private void FunctionErrorHandling_Load(object sender, EventArgs e)
        {
            Init(null, null);
        }

        /// <summary>
        /// The form closes after the request whether it returns a result, returns null or returns a
        /// zero ContextId. The last two cases are only logged.
        /// </summary>
        private async void linkResolver_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            Context.Param = true;
            var functionWidgets = ControlObjects.WP.Widgets.For(Context).GetFunctionWidgetsByFileName(Context.FilePath, false);

            LogHelper.Debug("FunctionErrorHandling -> EditSelectedFunction -> Start.");
            var selectedFunctionResult = await ControlObjects.ExternalAppAPI.GetElectronManageFunctions(functionWidgets.AddedFunctionWidgetIds, _functionId, Context.Cts.Token);

            if (selectedFunctionResult == null || selectedFunctionResult.ContextId == 0)
            {
                LogHelper.Info("FunctionErrorHandling -> EditSelectedFunction -> got null or user cancelled.");
            }
            // Returns to the UI thread before Close, because WinForms controls must be used from
            // the thread that created them.
            await Context.UI.SynchronizationContext;
            this.Close();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Three columns, with the icon on the left, the message spanning two columns, and Close at
        /// the bottom right. Close has DialogResult Cancel, so it ends the dialog without code. DPI
        /// scaling adjusts the fixed sizes.
        /// </summary>
        private void InitializeComponent()
        {
            this.tableLayoutPanel1 = new TableLayoutPanel();
            this.button1 = new Button();
            this.linkLabel1 = new LinkLabel();
            this.pictureBox1 = new PictureBox();
            this.tableLayoutPanel1.SuspendLayout();
            ((ISupportInitialize)this.pictureBox1).BeginInit();
            this.SuspendLayout();
            // 
            // tableLayoutPanel1
            // 
            this.tableLayoutPanel1.ColumnCount = 3;
            this.tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            this.tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 418F));
            this.tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 258F));
            this.tableLayoutPanel1.Controls.Add(this.button1, 2, 1);
            this.tableLayoutPanel1.Controls.Add(this.linkLabel1, 1, 0);
            this.tableLayoutPanel1.Controls.Add(this.pictureBox1, 0, 0);
            this.tableLayoutPanel1.Dock = DockStyle.Fill;
            this.tableLayoutPanel1.Location = new Point(12, 12);
            this.tableLayoutPanel1.Margin = new Padding(6);
            this.tableLayoutPanel1.Name = "tableLayoutPanel1";
            this.tableLayoutPanel1.RowCount = 2;
            this.tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Percent, 59.13462F));
            this.tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Percent, 40.86538F));
            this.tableLayoutPanel1.Size = new Size(827, 208);
            this.tableLayoutPanel1.TabIndex = 0;
            // 
            // button1
            // 
            this.button1.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.button1.DialogResult = DialogResult.Cancel;
            this.button1.Location = new Point(575, 129);
            this.button1.Margin = new Padding(6, 6, 6, 0);
            this.button1.Name = "button1";
            this.button1.Size = new Size(246, 79);
            this.button1.TabIndex = 0;
            this.button1.Text = "Close";
            this.button1.UseVisualStyleBackColor = true;
            // 
            // linkLabel1
            // 
            this.linkLabel1.AutoSize = true;
            this.tableLayoutPanel1.SetColumnSpan(this.linkLabel1, 2);
            this.linkLabel1.Dock = DockStyle.Fill;
            this.linkLabel1.Location = new Point(157, 6);
            this.linkLabel1.Margin = new Padding(6, 6, 0, 0);
            this.linkLabel1.Name = "linkLabel1";
            this.linkLabel1.Size = new Size(670, 117);
            this.linkLabel1.TabIndex = 1;
            this.linkLabel1.TextAlign = ContentAlignment.MiddleLeft;
            this.linkLabel1.LinkClicked += new LinkLabelLinkClickedEventHandler(this.linkResolver_LinkClicked);
            // 
            // pictureBox1
            // 
            this.pictureBox1.Anchor = AnchorStyles.None;
            this.pictureBox1.Image = AddinAPI.Properties.Resources.Error_128x128;
            this.pictureBox1.Location = new Point(36, 16);
            this.pictureBox1.Margin = new Padding(0);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new Size(79, 91);
            this.pictureBox1.SizeMode = PictureBoxSizeMode.Zoom;
            this.pictureBox1.TabIndex = 2;
            this.pictureBox1.TabStop = false;
            // 
            // FunctionErrorHandling
            // 
            this.AutoScaleDimensions = new SizeF(192F, 192F);
            this.AutoScaleMode = AutoScaleMode.Dpi;
            this.ClientSize = new Size(851, 232);
            this.Controls.Add(this.tableLayoutPanel1);
            this.Margin = new Padding(6);
            this.Name = "FunctionErrorHandling";
            this.Padding = new Padding(12);
            this.Text = "Ledgerly";
            this.Load += new EventHandler(this.FunctionErrorHandling_Load);
            this.tableLayoutPanel1.ResumeLayout(false);
            this.tableLayoutPanel1.PerformLayout();
            ((ISupportInitialize)this.pictureBox1).EndInit();
            this.ResumeLayout(false);
        }
    }
}
