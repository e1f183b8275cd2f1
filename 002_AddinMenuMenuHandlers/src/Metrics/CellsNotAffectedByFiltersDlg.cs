/*
 * Lists the filters that do not reach a metric's cells, one row per filter, metric and place of
 * use, built from Map by UnreachedFilterDialogRows.Build. The list is rebuilt on Load and on every
 * Activated, so it shows the map as it stands when the user returns. Clicking a row selects that
 * row's cells on its sheet: AddressChunks packs the addresses into strings no longer than Excel's
 * range address limit, and SelectCellsOf turns each string into a Range and joins the ranges
 * pairwise with Application.Union, releasing each COM object it no longer needs.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Metrics;
using AddinUI;
using ExcelExtensions;
using System.Windows.Forms;
using DotNetUtils;
using Talvezo.DotNet.WinUtils;

namespace AddinMenu.MenuHandlers.Metrics
{
    public partial class CellsNotAffectedByFiltersDlg : AddinBaseForm<UnreachedFilterDialogRow, List<UnreachedFilterDialogRow>>
    {
        // A range address passed to Range may hold up to 255 characters.
        private const int MaxRangeAddressLength = 255;

        /// <summary>
        /// Replaced wholesale by Reload. Each list item's Tag points back to its entry here.
        /// </summary>
        internal List<UnreachedFilterDialogRow> Rows { get; private set; } = new List<UnreachedFilterDialogRow>();

        public CellsNotAffectedByFiltersDlg()
        {
            InitializeComponent();
        }

        /// <summary>The unreached-filters map this dialog presents.</summary>
        public UnreachedFilterMap Map { get; set; }

        private void CellsNotAffectedByFiltersDlg_Load(object sender, System.EventArgs e)
        {
            // Columns are added once here, while Reload only replaces the items, so the Activated
            // reloads do not add duplicate columns.
            Init(null, null);
            Text = "Cells not affected by filters";
            labelIntro.Text = "A filter applies to a cell only when the filtered field is one of the metric's dimensions — where it is not, the cell returns unfiltered values";

            listViewCells.Columns.Add("Filter", 160);
            listViewCells.Columns.Add("Metric", 200);
            listViewCells.Columns.Add("Used in", 220);

            Reload();
        }

        private void CellsNotAffectedByFiltersDlg_Activated(object sender, System.EventArgs e)
        {
            Reload();
        }

        /// <summary>Re-reads the stored map and repaints the list.</summary>
        public void Reload()
        {
            // A null Map gives an empty list rather than an error.
            Rows = Map != null ? UnreachedFilterDialogRows.Build(Map) : new List<UnreachedFilterDialogRow>();
            listViewCells.Items.Clear();
            // The row object is stored in Tag so that the mouse-click handler can recover it
            // without matching text.
            listViewCells.Items.AddRange(Rows.Select(row => new ListViewItem(new[] { row.Filter, row.Metric, row.UsedIn }) { Tag = row }).ToArray());
        }

        private void listViewCells_MouseClick(object sender, MouseEventArgs e)
        {
            // GetItemAt returns null when the click lands on empty space, and the pattern test
            // then ignores it.
            var item = listViewCells.GetItemAt(e.X, e.Y);
            if (item?.Tag is UnreachedFilterDialogRow row)
            {
                SelectCellsOf(row);
            }
        }

        /// <summary>
        /// Selects every cell a row contributes to. The address chunks are
        /// combined through Application.Union.
        /// </summary>
        internal void SelectCellsOf(UnreachedFilterDialogRow row)
        {
            // The outer try catches any failure, such as a COM error from Range or Union, and logs
            // it. The inner try/finally releases the COM objects whether or not selection
            // succeeds.
            try
            {
                var workbook = Context.RunningApp.Document.AsWorkbook();
                Microsoft.Office.Interop.Excel.Worksheet sheet = null;
                Microsoft.Office.Interop.Excel.Application excelApp = null;
                Microsoft.Office.Interop.Excel.Range selection = null;
                try
                {
                    sheet = workbook.GetSheet(row.Sheet);
                    if (sheet == null)
                    {
                        return; // the sheet was removed meanwhile
                    }

                    // Excel can select a range only on the active sheet, so the workbook and sheet
                    // are activated before any Range is built.
                    workbook.Activate();
                    sheet.SafeSelect();

                    excelApp = sheet.Application;
                    foreach (var chunk in AddressChunks(row.Addresses))
                    {
                        // Each chunk is a comma-separated address list short enough for Range to
                        // accept.
                        Microsoft.Office.Interop.Excel.Range cells = sheet.Range[chunk, System.Type.Missing];
                        if (selection == null)
                        {
                            selection = cells;
                        }
                        else
                        {
                            // The previous union is kept so that it can be released once the new
                            // combined range exists. The chunk range is released in finally even
                            // if Union throws.
                            var previous = selection;
                            try
                            {
                                // Application.Union takes up to 30
                                // ranges, so the combining is binary.
                                selection = excelApp.Union(
                                    previous, cells,
                                    System.Type.Missing, System.Type.Missing, System.Type.Missing, System.Type.Missing,
                                    System.Type.Missing, System.Type.Missing, System.Type.Missing, System.Type.Missing,
                                    System.Type.Missing, System.Type.Missing, System.Type.Missing, System.Type.Missing,
                                    System.Type.Missing, System.Type.Missing, System.Type.Missing, System.Type.Missing,
                                    System.Type.Missing, System.Type.Missing, System.Type.Missing, System.Type.Missing,
                                    System.Type.Missing, System.Type.Missing, System.Type.Missing, System.Type.Missing,
                                    System.Type.Missing, System.Type.Missing, System.Type.Missing, System.Type.Missing);
                            }
                            finally
                            {
                                MarshalHelpers.ReleaseComObject(cells);
                            }
                            MarshalHelpers.ReleaseComObject(previous);
                        }
                    }

                    // Selection stays null when every address was blank, and then nothing is
                    // selected.
                    selection?.Select();
                }
                finally
                {
                    if (selection != null)
                    {
                        MarshalHelpers.ReleaseComObject(selection);
                    }
                    if (excelApp != null)
                    {
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(excelApp);
                    }
                    if (sheet != null)
                    {
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(sheet);
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Log and leave the selection as it is.
                LogHelper.Warn("CellsNotAffectedByFiltersDlg -> could not select the cells: " + ex.GetType().Name
                    + " StackTrace=" + ex.StackTrace);
                LogHelper.Debug("CellsNotAffectedByFiltersDlg -> could not select the cells: " + ex.Message);
            }
        }

        /// <summary>
        /// Greedily groups the addresses into chunks of at most Excel's
        /// 255-character address limit, comma separated. A single address
        /// is never split.
        /// </summary>
        internal static List<string> AddressChunks(IEnumerable<string> addresses)
        {
            var chunks = new List<string>();
            var current = new StringBuilder();
            // Blank or whitespace addresses are skipped, so an input with none left gives an empty
            // list.
            foreach (var address in addresses.Where(address => !StringUtils.IsNullOrWhiteSpace(address)))
            {
                // The 1 counts the comma separator. For example, with 250 characters held, "C5"
                // makes 253 and is appended, but "AB100" would make 256, so the chunk is closed
                // first. An address longer than 255 characters still becomes a chunk on its own.
                if (current.Length > 0 && current.Length + 1 + address.Length > MaxRangeAddressLength)
                {
                    chunks.Add(current.ToString());
                    current.Clear();
                }
                if (current.Length > 0)
                {
                    current.Append(',');
                }
                current.Append(address);
            }
            if (current.Length > 0)
            {
                chunks.Add(current.ToString());
            }
            return chunks;
        }
    }
}
