/*
 * Shows a modal dialog with one list row per widget of the current file. Each row has a success or
 * failure icon, the widget's name or key, its schema id and any fetch error. The user can sort by
 * column, copy rows to the clipboard, open the latest log file and run the zip-logs handler. Rows
 * are built once on Load, and each row's Tag holds the widget's LoadInfo. The status column's own
 * text is empty, so the sorter and the copy routine both read Success from that Tag.
 * ControlObjects and Context must be set before the form loads, because Load reads both.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using AddinInterfaces.Models.Widgets;
using AddinMenu.Properties;
using AddinUI;
using Talvezo.DotNet.Infra.Constants;
using DotNetUtils;
using Talvezo.DotNet.Utils.IO;
using Talvezo.DotNet.WinUtils;
using Talvezo.DotNet.WinUtils.IO;
using Talvezo.DotNet.WinUtils.WinForms;
using ProcessUtils = Talvezo.DotNet.WinUtils.ProcessUtils;
using File = System.IO.File;
using Path = System.IO.Path;

namespace AddinMenu.MenuHandlers.Options
{
    public class Events : AddinBaseForm<EmptyClass, EmptyClasses>
    {
        #region Members

        /// <summary>
        /// Shared by the column-click handler and the ListView itself; its SortColumn and Order
        /// carry the current sort from one click to the next.
        /// </summary>
        private readonly ListViewColumnSorter lvwColumnSorter;

        #endregion


        #region Constructor / Init

        public Events()
        {
            InitializeComponent();

            // Must come after InitializeComponent, because listViewEvents only exists once that
            // call has run; the CustomSorter subclass makes the status column sort by load result.
            lvwColumnSorter = new CustomSorter();
            listViewEvents.ListViewItemSorter = lvwColumnSorter;
        }

        private void Events_Load(object sender, EventArgs e)
        {
            Init(null, null);

            Text = "Events log version " + ControlObjects.AppContext.Version;

            labelFileName.Text = Context.FilePath;

            // Images are added in the order the row icon index expects: index 0 is success and
            // index 1 is failure.
            ImageList imgList = new ImageList();

            imgList.Images.Add(Resources.icon_success);
            imgList.Images.Add(Resources.icon_fail);

            listViewEvents.SmallImageList = imgList;

            // One row per widget of the file, tagged with its load info (the status column sorts by it).
            foreach (var widget in ControlObjects.WP.Widgets.For(Context).Values)
            {
                // Seven cells match the seven columns: status is blank because the icon shows it,
                // the name falls back to the widget key when Schema or its Name is null, and the
                // last three columns stay empty.
                listViewEvents.Items.Add(new ListViewItem(new[] { "", widget.Schema?.Name ?? widget.Key, widget.SchemaId.ToString(), widget.FetchErrorReason ?? "", "", "", "" },
                    widget.LoadInfo.Success ? 0 : 1) { Tag = widget.LoadInfo });
            }
        }

        #endregion
        #region UI Events

        /// <summary>
        /// Clicking the column that is already sorted flips its order, and clicking another column
        /// makes it the sort column in ascending order; after a sort by Id, a second click on Id
        /// gives descending and a click on Error gives Error ascending.
        /// </summary>
        private void listViewEvents_ColumnClick(object sender, ColumnClickEventArgs e)
        {
            if (e.Column == lvwColumnSorter.SortColumn)
            {
                // Reverse the current sort direction for this column.
                if (lvwColumnSorter.Order == SortOrder.Ascending)
                {
                    lvwColumnSorter.Order = SortOrder.Descending;
                }
                else
                {
                    lvwColumnSorter.Order = SortOrder.Ascending;
                }
            }
            else
            {
                // Set the column number that is to be sorted; default to ascending.
                lvwColumnSorter.SortColumn = e.Column;
                lvwColumnSorter.Order = SortOrder.Ascending;
            }

            // Perform the sort with these new sort options.
            listViewEvents.Sort();


        }

        private void buttonCopySelected_Click(object sender, EventArgs e) => CopyRows(listViewEvents.SelectedItems);

        private void buttonCopyAll_Click(object sender, EventArgs e) => CopyRows(listViewEvents.Items);

        // The rows go to the clipboard as tab-separated lines, the status column as the load result.
        private void CopyRows(System.Collections.IEnumerable rows)
        {
            var text = new System.Text.StringBuilder();
            foreach (ListViewItem item in rows)
            {
                // The first cell is the LoadInfo Success value, so every row's Tag must be a
                // LoadInfo, as set in Events_Load; a successful widget "Sales" with id 12 and no
                // error copies as True, Sales, 12 and four empty cells joined by six tabs.
                var cells = new List<string> { (item.Tag as LoadInfo)!.Success.ToString() };
                for (int i = 1; i < item.SubItems.Count; i++) cells.Add(item.SubItems[i].Text);
                text.AppendLine(string.Join("\t", cells));
            }
            // With no rows, for example when nothing is selected, the clipboard is left unchanged.
            if (text.Length > 0) Clipboard.SetText(text.ToString());
        }

        private void buttonOpenLogs_Click(object sender, EventArgs e)
        {
            // Looks for a viewer executable of this name first in the user's downloads folder,
            // then on the desktop, and otherwise opens the log file with Explorer.
            string app = "baretail.exe";

            string path = Path.Combine(DirectoryUtils.GetUserDownloadFolder(), app);

            if (!File.Exists(path))
            {
                path = Path.Combine(DirectoryUtils.GetUserDesktopFolder(), app);
            }

            if (!File.Exists(path))
            {
                path = ProcessUtils.EXPLORER_EXE;
            }

            // Picks a file from the log folder whose name starts with the configured log file
            // name, where the trailing * is a wildcard; if none is found, the error is logged and
            // nothing is launched.
            var file = WinDirectoryUtils.GetLastModifiedFileExcept(ControlObjects.AppContext.LogPath, ControlObjects.AppContext.LogFileName + "*");

            if (file == null)
            {
                LogHelper.Error("No log files found at " + ControlObjects.AppContext.LogPath);
                return;
            }

            // The full path is quoted so that a path containing spaces reaches the launched
            // program as one argument.
            ProcessUtils.RunProcess(path, file.FullName.AddQuotes());
        }

        /// <summary>
        /// The button stays disabled for the whole run, so a second click cannot start another zip
        /// while one is pending; the finally block restores the original caption and enables the
        /// button whether the handler succeeds or throws.
        /// </summary>
        private async void buttonZipLogs_Click(object sender, EventArgs e)
        {
            buttonZipLogs.Enabled = false;

            string text = buttonZipLogs.Text;
            try
            {
                await Context.UI.SynchronizationContext;

                buttonZipLogs.Text = "Working...";

                // Runs the same handler as the zip_log_ribbon command, passing this form's
                // context.
                await ControlObjects.MenuManager.TryGetHandler("zip_log_ribbon").Do(Context);

                await Context.UI.SynchronizationContext;
            }
            catch
            {

            }
            finally
            {
                buttonZipLogs.Text = text;

                buttonZipLogs.Enabled = true;
            }

        }

        #endregion

        #region Other methods

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private IContainer components;

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            listViewEvents = new ListView();
            columnHeader6 = new ColumnHeader();
            columnHeader1 = new ColumnHeader();
            columnHeader2 = new ColumnHeader();
            columnHeader3 = new ColumnHeader();
            columnHeader4 = new ColumnHeader();
            columnHeader5 = new ColumnHeader();
            columnHeader7 = new ColumnHeader();
            buttonCopySelected = new Button();
            buttonCopyAll = new Button();
            buttonZipLogs = new Button();
            buttonOpenLogs = new Button();
            button1 = new Button();
            panel1 = new Panel();
            tableLayoutPanel1 = new TableLayoutPanel();
            tableLayoutPanel2 = new TableLayoutPanel();
            label1 = new Label();
            labelFileName = new Label();
            panel1.SuspendLayout();
            tableLayoutPanel1.SuspendLayout();
            tableLayoutPanel2.SuspendLayout();
            SuspendLayout();
            // 
            // listViewEvents
            // 
            listViewEvents.Columns.AddRange(new ColumnHeader[] { columnHeader6, columnHeader1, columnHeader2, columnHeader3, columnHeader4, columnHeader5, columnHeader7 });
            listViewEvents.Dock = DockStyle.Fill;
            listViewEvents.FullRowSelect = true;
            listViewEvents.GridLines = true;
            listViewEvents.HideSelection = false;
            listViewEvents.Location = new Point(0, 0);
            listViewEvents.Margin = new Padding(2, 3, 2, 3);
            listViewEvents.Name = "listViewEvents";
            listViewEvents.Size = new Size(408, 262);
            listViewEvents.TabIndex = 0;
            listViewEvents.UseCompatibleStateImageBehavior = false;
            listViewEvents.View = View.Details;
            listViewEvents.ColumnClick += listViewEvents_ColumnClick;
            // 
            // columnHeader6
            // 
            columnHeader6.Text = "Status";
            columnHeader6.Width = 83;
            // 
            // columnHeader1
            // 
            columnHeader1.Text = "Report";
            columnHeader1.Width = 89;
            // 
            // columnHeader2
            // 
            columnHeader2.Text = "Id";
            // 
            // columnHeader3
            // 
            columnHeader3.Text = "Error";
            // 
            // columnHeader4
            // 
            columnHeader4.Text = "Schema Load Time";
            // 
            // columnHeader5
            // 
            columnHeader5.Text = "Data Load Time";
            // 
            // columnHeader7
            // 
            columnHeader7.Text = "Last Update";
            // 
            // buttonCopySelected
            // 
            buttonCopySelected.Anchor = AnchorStyles.Bottom;
            buttonCopySelected.Location = new Point(13, 3);
            buttonCopySelected.Margin = new Padding(2, 3, 2, 3);
            buttonCopySelected.Name = "buttonCopySelected";
            buttonCopySelected.Size = new Size(54, 40);
            buttonCopySelected.TabIndex = 1;
            buttonCopySelected.Text = "Copy";
            buttonCopySelected.UseVisualStyleBackColor = true;
            buttonCopySelected.Click += buttonCopySelected_Click;
            // 
            // buttonCopyAll
            // 
            buttonCopyAll.Anchor = AnchorStyles.Bottom;
            buttonCopyAll.Location = new Point(94, 3);
            buttonCopyAll.Margin = new Padding(2, 3, 2, 3);
            buttonCopyAll.Name = "buttonCopyAll";
            buttonCopyAll.Size = new Size(54, 40);
            buttonCopyAll.TabIndex = 2;
            buttonCopyAll.Text = "Copy All";
            buttonCopyAll.UseVisualStyleBackColor = true;
            buttonCopyAll.Click += buttonCopyAll_Click;
            // 
            // buttonZipLogs
            // 
            buttonZipLogs.Anchor = AnchorStyles.Bottom;
            buttonZipLogs.Location = new Point(256, 3);
            buttonZipLogs.Margin = new Padding(2, 3, 2, 3);
            buttonZipLogs.Name = "buttonZipLogs";
            buttonZipLogs.Size = new Size(54, 40);
            buttonZipLogs.TabIndex = 4;
            buttonZipLogs.Text = "Zip Logs";
            buttonZipLogs.UseVisualStyleBackColor = true;
            buttonZipLogs.Click += buttonZipLogs_Click;
            // 
            // buttonOpenLogs
            // 
            buttonOpenLogs.Anchor = AnchorStyles.Bottom;
            buttonOpenLogs.Location = new Point(175, 3);
            buttonOpenLogs.Margin = new Padding(2, 3, 2, 3);
            buttonOpenLogs.Name = "buttonOpenLogs";
            buttonOpenLogs.Size = new Size(54, 40);
            buttonOpenLogs.TabIndex = 3;
            buttonOpenLogs.Text = "Open Log";
            buttonOpenLogs.UseVisualStyleBackColor = true;
            buttonOpenLogs.Click += buttonOpenLogs_Click;
            // 
            // button1
            // 
            button1.Anchor = AnchorStyles.Bottom;
            button1.DialogResult = DialogResult.Cancel;
            button1.Location = new Point(326, 3);
            button1.Margin = new Padding(2, 3, 2, 3);
            button1.Name = "button1";
            button1.Size = new Size(78, 40);
            button1.TabIndex = 5;
            button1.Text = "Close";
            button1.UseVisualStyleBackColor = true;
            // 
            // panel1
            // 
            panel1.Controls.Add(listViewEvents);
            panel1.Location = new Point(13, 52);
            panel1.Name = "panel1";
            panel1.Size = new Size(408, 262);
            panel1.TabIndex = 7;
            // 
            // tableLayoutPanel1
            // 
            tableLayoutPanel1.ColumnCount = 5;
            tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20F));
            tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20F));
            tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20F));
            tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20F));
            tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20F));
            tableLayoutPanel1.Controls.Add(button1, 4, 0);
            tableLayoutPanel1.Controls.Add(buttonOpenLogs, 2, 0);
            tableLayoutPanel1.Controls.Add(buttonZipLogs, 3, 0);
            tableLayoutPanel1.Controls.Add(buttonCopySelected, 0, 0);
            tableLayoutPanel1.Controls.Add(buttonCopyAll, 1, 0);
            tableLayoutPanel1.Location = new Point(13, 326);
            tableLayoutPanel1.Name = "tableLayoutPanel1";
            tableLayoutPanel1.RowCount = 1;
            tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            tableLayoutPanel1.Size = new Size(406, 46);
            tableLayoutPanel1.TabIndex = 8;
            // 
            // tableLayoutPanel2
            // 
            tableLayoutPanel2.ColumnCount = 2;
            tableLayoutPanel2.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 12F));
            tableLayoutPanel2.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 88F));
            tableLayoutPanel2.Controls.Add(label1, 0, 0);
            tableLayoutPanel2.Controls.Add(labelFileName, 1, 0);
            tableLayoutPanel2.Location = new Point(13, 12);
            tableLayoutPanel2.Name = "tableLayoutPanel2";
            tableLayoutPanel2.RowCount = 1;
            tableLayoutPanel2.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            tableLayoutPanel2.Size = new Size(408, 34);
            tableLayoutPanel2.TabIndex = 13;
            // 
            // label1
            // 
            label1.AutoSize = true;
            label1.Location = new Point(1, 0);
            label1.Margin = new Padding(1, 0, 1, 0);
            label1.Name = "label1";
            label1.Size = new Size(28, 15);
            label1.TabIndex = 2;
            label1.Text = "File:";
            // 
            // labelFileName
            // 
            labelFileName.AutoSize = true;
            labelFileName.Location = new Point(49, 0);
            labelFileName.Margin = new Padding(1, 0, 1, 0);
            labelFileName.Name = "labelFileName";
            labelFileName.Size = new Size(28, 15);
            labelFileName.TabIndex = 3;
            labelFileName.Text = "File:";
            // 
            // Events
            // 
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            CancelButton = button1;
            ClientSize = new Size(433, 384);
            Controls.Add(tableLayoutPanel2);
            Controls.Add(tableLayoutPanel1);
            Controls.Add(panel1);
            Font = new Font("Segoe UI", 9F);
            Margin = new Padding(2, 3, 2, 3);
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "Events";
            ShowIcon = false;
            StartPosition = FormStartPosition.CenterScreen;
            Text = "Events";
            Load += Events_Load;
            panel1.ResumeLayout(false);
            tableLayoutPanel1.ResumeLayout(false);
            tableLayoutPanel2.ResumeLayout(false);
            tableLayoutPanel2.PerformLayout();
            ResumeLayout(false);
        }

        private ListView listViewEvents;
        private ColumnHeader columnHeader6;
        private ColumnHeader columnHeader1;
        private ColumnHeader columnHeader2;
        private ColumnHeader columnHeader3;
        private ColumnHeader columnHeader4;
        private ColumnHeader columnHeader5;
        private Button buttonCopySelected;
        private Button buttonCopyAll;
        private Button buttonZipLogs;
        private Button buttonOpenLogs;
        private ColumnHeader columnHeader7;
        /// <summary>
        /// Close button: its DialogResult is Cancel and it is the form's CancelButton, so clicking
        /// it or pressing Escape ends ShowDialog.
        /// </summary>
        private Button button1;
        private Panel panel1;
        private TableLayoutPanel tableLayoutPanel1;
        private TableLayoutPanel tableLayoutPanel2;
        private Label label1;
        private Label labelFileName;

        #endregion

        #endregion

        #region CustomSorter

        /// <summary>
        /// Supplies the text the base sorter orders rows by; for every column except the first,
        /// this is the cell text.
        /// </summary>
        public class CustomSorter : ListViewColumnSorter
        {
            public override string GetFormattedText(int column, ListViewItem item)
            {
                string s = item.SubItems[column].Text;
                if (column == 0)
                {
                    // Column 0 shows only an icon, so its text is replaced by the Tag's Success
                    // value, "True" or "False", which puts successes and failures into two groups.
                    s = (item.Tag as LoadInfo)!.Success.ToString();
                }

                return s;
            }
        }
        #endregion
    }
}
