using System.Windows.Forms;
namespace AddinMenu.MenuHandlers
{
    partial class SiblingLists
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

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            this.buttonDownloadLatest = new System.Windows.Forms.Button();
            this.buttonSubmitTo = new System.Windows.Forms.Button();
            this.listBoxProcesses = new System.Windows.Forms.ListBox();
            this.tableLayoutPanel1 = new System.Windows.Forms.TableLayoutPanel();
            this.panel1 = new System.Windows.Forms.Panel();
            this.tableLayoutPanel1.SuspendLayout();
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // buttonDownloadLatest
            // 
            this.buttonDownloadLatest.Dock = System.Windows.Forms.DockStyle.Right;
            this.buttonDownloadLatest.Location = new System.Drawing.Point(57, 2);
            this.buttonDownloadLatest.Margin = new System.Windows.Forms.Padding(2);
            this.buttonDownloadLatest.Name = "buttonDownloadLatest";
            this.buttonDownloadLatest.Size = new System.Drawing.Size(76, 54);
            this.buttonDownloadLatest.TabIndex = 2;
            this.buttonDownloadLatest.Text = "Download";
            this.buttonDownloadLatest.UseVisualStyleBackColor = true;
            this.buttonDownloadLatest.Click += new System.EventHandler(this.buttonDownloadLatest_Click);
            // 
            // buttonSubmitTo
            // 
            this.buttonSubmitTo.Dock = System.Windows.Forms.DockStyle.Left;
            this.buttonSubmitTo.Location = new System.Drawing.Point(137, 2);
            this.buttonSubmitTo.Margin = new System.Windows.Forms.Padding(2);
            this.buttonSubmitTo.Name = "buttonSubmitTo";
            this.buttonSubmitTo.Size = new System.Drawing.Size(63, 54);
            this.buttonSubmitTo.TabIndex = 3;
            this.buttonSubmitTo.Text = "Submit to";
            this.buttonSubmitTo.UseVisualStyleBackColor = true;
            this.buttonSubmitTo.Click += new System.EventHandler(this.buttonSubmitTo_Click);
            // 
            // listBoxProcesses
            // 
            this.listBoxProcesses.Dock = System.Windows.Forms.DockStyle.Fill;
            this.listBoxProcesses.FormattingEnabled = true;
            this.listBoxProcesses.ItemHeight = 15;
            this.listBoxProcesses.Location = new System.Drawing.Point(0, 0);
            this.listBoxProcesses.Margin = new System.Windows.Forms.Padding(2);
            this.listBoxProcesses.Name = "listBoxProcesses";
            this.listBoxProcesses.Size = new System.Drawing.Size(270, 150);
            this.listBoxProcesses.TabIndex = 1;
            this.listBoxProcesses.SelectedIndexChanged += new System.EventHandler(this.listBoxProcesses_SelectedIndexChanged);
            // 
            // tableLayoutPanel1 
            // 
            this.tableLayoutPanel1.ColumnCount = 2;
            this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50F));
            this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50F));
            this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 20F));
            this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 20F));
            this.tableLayoutPanel1.Controls.Add(this.buttonDownloadLatest, 0, 0);
            this.tableLayoutPanel1.Controls.Add(this.buttonSubmitTo, 1, 0);
            this.tableLayoutPanel1.Location = new System.Drawing.Point(7, 168);
            this.tableLayoutPanel1.Name = "tableLayoutPanel1";
            this.tableLayoutPanel1.RowCount = 1;
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel1.Size = new System.Drawing.Size(270, 58);
            this.tableLayoutPanel1.TabIndex = 4;
            this.tableLayoutPanel1.Paint += new System.Windows.Forms.PaintEventHandler(this.tableLayoutPanel1_Paint);
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this.listBoxProcesses);
            this.panel1.Location = new System.Drawing.Point(7, 12);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(270, 150);
            this.panel1.TabIndex = 5;
            // 
            // SiblingLists
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.ClientSize = new System.Drawing.Size(284, 236);
            this.Controls.Add(this.panel1);
            this.Controls.Add(this.tableLayoutPanel1);
            this.Font = new System.Drawing.Font("Segoe UI", 9F);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Margin = new System.Windows.Forms.Padding(2);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "SiblingLists";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Collection processes";
            this.Load += new System.EventHandler(this.SiblingLists_Load);
            this.tableLayoutPanel1.ResumeLayout(false);
            this.panel1.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        #endregion
        private System.Windows.Forms.Button buttonDownloadLatest;
        private System.Windows.Forms.Button buttonSubmitTo;
        private System.Windows.Forms.ListBox listBoxProcesses;
        private System.Windows.Forms.TableLayoutPanel tableLayoutPanel1;
        private System.Windows.Forms.Panel panel1;
        private SiblingItem SelectedItem => listBoxProcesses.SelectedItem as SiblingItem;
        public enum ExitCommand { none, submit, download };
        public ExitCommand ExitResult { get; private set; } = ExitCommand.none;
        public SyncInterfaces.Models.BucketSibling TargetFilebox { get; private set; }
        public SiblingLists() : base()
        {
            InitializeComponent();
        }

        private void SiblingLists_Load(object sender, System.EventArgs e)
        {
            Init(null, null);

            Context.File.Document.bucket_obj.siblings.ForEach(b =>
            {
                listBoxProcesses.Items.Add(new SiblingItem(b.name, b));
            });

            listBoxProcesses.Sorted = true;
            Text = Context.File.Document.name + " Process";
            EnableDisable();

        }

        private void listBoxProcesses_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            try
            {
                var t = SelectedItem;
            }
            finally
            {
                EnableDisable();
            }
        }

       

        private void buttonSubmitTo_Click(object sender, System.EventArgs e)
        {
            var item = SelectedItem;
            if (item is null)
                return;
            ExitResult = ExitCommand.submit;
            DialogResult = DialogResult.OK;
            TargetFilebox = item.Value;
            Close();
        }

        private void buttonDownloadLatest_Click(object sender, System.EventArgs e)
        {
            var item = SelectedItem;
            if (item is null)
                return;
            ExitResult = ExitCommand.download;
            DialogResult = DialogResult.OK;
            TargetFilebox = item.Value;
            Close();
        }

        private void buttonClose_Click(object sender, System.EventArgs e)
        {
            ExitResult = ExitCommand.none;
        }

        protected override void EnableDisable()
        {
            base.EnableDisable();
            buttonSubmitTo.Enabled = buttonDownloadLatest.Enabled = SelectedItem is not null;
        }

        #region Items
        public class SiblingItem : Talvezo.DotNet.WinUtils.WinForms.ControlItem<SyncInterfaces.Models.BucketSibling>
        {
            public SiblingItem(string friendlyName, SyncInterfaces.Models.BucketSibling value) : base(friendlyName, value)
            {

            }
        }
        #endregion

        private void tableLayoutPanel1_Paint(object sender, PaintEventArgs e)
        {

        }
    }
}
