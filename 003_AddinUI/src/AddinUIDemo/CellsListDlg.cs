/*
 * Shows a set of cell references in a four-column list and moves Excel's selection to the one the
 * user picks. Assigning ExcelCellReferences rebuilds the rows and the title, keeping each
 * reference in its row's Tag. Go to and a double click both call GoToSelected, which reads that
 * Tag and uses Context, which must already be set, to reach the running workbook.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using DotNetUtils;
using ExcelExtensions;
using Excel = Microsoft.Office.Interop.Excel;

namespace AddinUIDemo
{
    /// <summary>
    /// Lists cells found in the workbook (sheet, cell, formula, value); Go to (or a double
    /// click) activates the cell's sheet and selects the cell.
    /// </summary>
    public class CellsListDlg : Form
    {
        private readonly ListView _list;
        /// <summary>
        /// Never null: it starts empty, and the setter replaces null with an empty collection.
        /// </summary>
        private ExcelCellReferences _references = new ExcelCellReferences();

        public CellsListDlg()
        {
            Text = "Cells";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(560, 320);
            _list = new ListView { View = View.Details, FullRowSelect = true, MultiSelect = false, Location = new Point(8, 8), Size = new Size(544, 270) };
            _list.Columns.Add("Sheet", 110);
            _list.Columns.Add("Cell", 70);
            _list.Columns.Add("Formula", 240);
            _list.Columns.Add("Value", 120);
            var goTo = new Button { Text = "Go to", Width = 90, Location = new Point(366, 286) };
            var close = new Button { Text = "Close", Width = 90, Location = new Point(462, 286) };
            goTo.Click += (s, e) => GoToSelected();
            _list.DoubleClick += (s, e) => GoToSelected();
            close.Click += (s, e) => Close();
            Controls.AddRange(new Control[] { _list, goTo, close });
            CancelButton = close;
        }

        public ICallContext Context { get; set; }

        public ControlObjects ControlObjects { get; set; }

        public ExcelCellReferences ExcelCellReferences
        {
            get => _references;
            set
            {
                _references = value ?? new ExcelCellReferences();
                // The rows are cleared first, so they always match the new collection rather than
                // adding to the old one.
                _list.Items.Clear();
                foreach (var reference in _references)
                {
                    // Convert.ToString turns a null Value into an empty string. The reference goes
                    // in Tag so GoToSelected can read it back.
                    _list.Items.Add(new ListViewItem(new[] { reference.Sheet, reference.Cell, reference.Formula, Convert.ToString(reference.Value) }) { Tag = reference });
                }
                // The title shows the count, for example "Cells (3)" for three references.
                Text = $"Cells ({_references.Count})";
            }
        }

        /// <summary>Activates the selected cell's sheet and selects the cell.</summary>
        public void GoToSelected()
        {
            // Nothing happens when no row is selected or the row's Tag is not a cell reference.
            if (_list.SelectedItems.Count == 0 || !(_list.SelectedItems[0].Tag is ExcelCellReference reference))
            {
                return;
            }

            try
            {
                // The sheet is looked up by name in the workbook of the running document. An
                // unknown sheet, a bad address or an unset Context ends in the catch, which only
                // logs.
                var sheet = (Excel.Worksheet)Context.RunningApp.Document.AsWorkbook().Worksheets[reference.Sheet];
                // The sheet is activated first, because Excel can select cells only on the active
                // sheet.
                sheet.Activate();
                sheet.Range[reference.Cell].Select();
            }
            catch (Exception e)
            {
                ExceptionUtils.LogExceptionError(e, nameof(GoToSelected));
            }
        }
    }
}
