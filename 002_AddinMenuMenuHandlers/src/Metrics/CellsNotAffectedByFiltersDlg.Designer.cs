using System.Drawing;
using System.Windows.Forms;

namespace AddinMenu.MenuHandlers.Metrics
{
    partial class CellsNotAffectedByFiltersDlg
    {
        private System.ComponentModel.IContainer components = null;
        private ListView listViewCells;
        private Label labelIntro;
        private TableLayoutPanel tableLayoutPanel1;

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
            this.listViewCells = new ListView();
            this.labelIntro = new Label();
            this.tableLayoutPanel1 = new TableLayoutPanel();
            this.tableLayoutPanel1.SuspendLayout();
            this.SuspendLayout();
            //
            // listViewCells
            //
            this.listViewCells.Dock = System.Windows.Forms.DockStyle.Fill;
            this.listViewCells.FullRowSelect = true;
            this.listViewCells.HideSelection = false;
            this.listViewCells.Location = new System.Drawing.Point(2, 62);
            this.listViewCells.Margin = new Padding(2);
            this.listViewCells.MultiSelect = false;
            this.listViewCells.Name = "listViewCells";
            this.listViewCells.Size = new System.Drawing.Size(596, 296);
            this.listViewCells.TabIndex = 0;
            this.listViewCells.UseCompatibleStateImageBehavior = false;
            this.listViewCells.View = System.Windows.Forms.View.Details;
            this.listViewCells.MouseClick += new System.Windows.Forms.MouseEventHandler(this.listViewCells_MouseClick);
            //
            // labelIntro
            //
            this.labelIntro.Dock = System.Windows.Forms.DockStyle.Fill;
            this.labelIntro.Location = new System.Drawing.Point(2, 0);
            this.labelIntro.Margin = new Padding(2, 0, 2, 0);
            this.labelIntro.Name = "labelIntro";
            this.labelIntro.Size = new System.Drawing.Size(596, 60);
            this.labelIntro.TabIndex = 1;
            this.labelIntro.Text = "A filter applies to a cell only when the filtered field is one of the metric's dimensions";
            //
            // tableLayoutPanel1
            //
            this.tableLayoutPanel1.ColumnCount = 1;
            this.tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel1.Controls.Add(this.labelIntro, 0, 0);
            this.tableLayoutPanel1.Controls.Add(this.listViewCells, 0, 1);
            this.tableLayoutPanel1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableLayoutPanel1.Location = new System.Drawing.Point(0, 0);
            this.tableLayoutPanel1.Name = "tableLayoutPanel1";
            this.tableLayoutPanel1.Padding = new Padding(8);
            this.tableLayoutPanel1.RowCount = 2;
            this.tableLayoutPanel1.RowStyles.Add(new RowStyle(System.Windows.Forms.SizeType.Absolute, 60F));
            this.tableLayoutPanel1.RowStyles.Add(new RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel1.Size = new System.Drawing.Size(616, 376);
            this.tableLayoutPanel1.TabIndex = 2;
            //
            // CellsNotAffectedByFiltersDlg
            //
            this.AutoScaleDimensions = new SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.ClientSize = new System.Drawing.Size(616, 376);
            this.Controls.Add(this.tableLayoutPanel1);
            this.Font = new Font("Segoe UI", 9F);
            this.Margin = new Padding(2);
            this.MinimumSize = new System.Drawing.Size(480, 300);
            this.Name = "CellsNotAffectedByFiltersDlg";
            this.Text = "Cells not affected by filters";
            this.Load += new System.EventHandler(this.CellsNotAffectedByFiltersDlg_Load);
            this.Activated += new System.EventHandler(this.CellsNotAffectedByFiltersDlg_Activated);
            this.tableLayoutPanel1.ResumeLayout(false);
            this.ResumeLayout(false);
        }
    }
}
