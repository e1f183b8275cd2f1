/*
 * Presents a filter's distinct values as a checkbox list in a grid, backed by a DataTable behind a
 * BindingSource, and reports counts to listeners. LoadRows builds the table off the UI thread with
 * LoadRowsAndGetDataTable, then binds it on the UI thread. Clicks toggle the checkbox cells in
 * code, within the limits set by SingleCheckboxSelection and MaxSelectedItems. Filter narrows the
 * table's DefaultView by text, and SelectAll checks only the rows that view shows. Each change
 * ends in UpdateSelectedLabel, which raises OnUpdateFilterSelection, and GetSelectedValues returns
 * the hidden values of the checked rows.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using AddinInterfaces;
using DotNetUtils;
using System.Linq;
using System.Data;
using Talvezo.DotNet.WinUtils;
using DotNetUtils.Grid;
using System.Threading.Tasks;
using AddinInterfaces.Models.Filters;

namespace AddinMenu.MenuHandlers.FilterSelectors
{
    internal class FilterDataView : GridViewBase
    {
        /// <summary>
        /// When false, no checkbox column exists in the grid or the table, so every row has only
        /// the Value and HiddenValue columns.
        /// </summary>
        public bool AddCheckBoxes {get;set;} = true;
        /// <summary>
        /// Makes a row whose display text is blank come out checked, whatever the current selection
        /// holds.
        /// </summary>
        public bool ForceCheckNullValues { get; set; } = true;

        /// <summary>
        /// Init runs again after the filter button is pressed, so this flag keeps the row height
        /// from being scaled a second time.
        /// </summary>
        private bool _scaleFactorUsed = false;
        private FilterValues _currentFilterValues;
        private FilterValues _currentFilterSelectionValues;

        /// <summary>
        /// Null means no limit. Otherwise a click that leaves more than this many rows checked is
        /// undone.
        /// </summary>
        public int? MaxSelectedItems { get; set; } = null;
        /// <summary>
        /// Turns a click into a radio-style choice: the clicked value is checked and every other
        /// row is cleared.
        /// </summary>
        public bool SingleCheckboxSelection { get; set; } = false;

        private DataTable _dt = new DataTable();
        private BindingSource _bs = new BindingSource();
        /// <summary>
        /// Checked state given to every row when no current selection is passed in multi-select
        /// mode.
        /// </summary>
        public bool DefaultCheckedItemValue { get; set; } = true;

        public FilterDataView()
        {

        }
        /// <summary>
        /// These three names serve both as grid column names and as DataTable column names, and
        /// DataPropertyName binds each pair together.
        /// </summary>
        private static string CHECK_BOX_HEADER = "CheckBox";
        private static string CHECK_BOX_VALUE = "Value";
        private static string CHECK_BOX_HIDDEN_VALUE = "HiddenValue";

        public struct Item
        {
            public string Value { get; set; }
        }

        /// <summary>
        /// Gets the total row count, the count visible under the text filter (0 when no filter
        /// hides anything), and the checked count.
        /// </summary>
        public delegate void UpdateFilterSelection(int totalCount, int filtered, int selectedCount);
        public event UpdateFilterSelection OnUpdateFilterSelection = null;

        /// <summary>
        /// May run more than once on the same grid. The scale guard and the event
        /// unsubscribe-then-subscribe steps keep a repeated call from doubling the row height or
        /// attaching handlers twice.
        /// </summary>
        public override void Init()
        {
            var scaleFactor = SystemUtils.GetWindowsScalingFactor();
            
            AutoGenerateColumns = false;
            ColumnHeadersVisible = false;
            RowHeadersVisible = false;
            AllowUserToAddRows = false;
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            CellBorderStyle = DataGridViewCellBorderStyle.None;
            SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            BackgroundColor = System.Drawing.Color.White;

            if (!_scaleFactorUsed) // we need to use this flag because this method is called again after pressing the filter button
            {
                RowTemplate.Height = (int)(scaleFactor * RowTemplate.Height);
                _scaleFactorUsed = true;
            }

            DataGridViewCheckBoxColumn col_checkbox = null;
            if (AddCheckBoxes)
            {

                col_checkbox = CreateCheckBoxButton(CHECK_BOX_HEADER);
                col_checkbox.DataPropertyName = CHECK_BOX_HEADER;
                // The checkbox column is read-only, so the grid never toggles it on its own.
                // FilterDataView_CellMouseClick sets the value in code instead.
                col_checkbox.ReadOnly = true;
                Columns.Add(col_checkbox);
            }

            DataGridViewTextBoxColumn col_value = CreateTextBoxColumn(CHECK_BOX_VALUE);
            col_value.DataPropertyName = CHECK_BOX_VALUE;
            Columns.Add(col_value);

            var col_hidden_value = CreateTextBoxColumn(CHECK_BOX_HIDDEN_VALUE);
            col_hidden_value.Visible = false;
            col_hidden_value.DataPropertyName = CHECK_BOX_HIDDEN_VALUE;
            Columns.Add(col_hidden_value);

            if (AddCheckBoxes)
            {
                // Scales a 22-pixel width with the Windows scaling factor, with 2 as the floor.
                // For example, a factor of 1.5 gives 33.
                col_checkbox.MinimumWidth = Math.Max(2, (int)(22 * scaleFactor));
                col_checkbox.Width = col_checkbox.MinimumWidth;
            }
            
            // Removing before adding keeps exactly one subscription to each event, however many
            // times Init is called.
            CellValueChanged -= FilterDataView_CellValueChanged;
            DataBindingComplete -= FilterDataView_DataBindingComplete;
            CellMouseClick -= FilterDataView_CellMouseClick;
            CellValueChanged += FilterDataView_CellValueChanged;
            DataBindingComplete += FilterDataView_DataBindingComplete;
            CellMouseClick += FilterDataView_CellMouseClick;
            DisableEditForNonCheckbox();
        }

        /// <summary>
        /// Returns the indexes in the underlying table, not in the filtered view, of rows whose
        /// checkbox holds true. Cells that are not bool are skipped.
        /// </summary>
        private List<int> GetCheckedLineItems()
        {
            List<int> ret = new List<int>();
            DataTable dt = _bs.DataSource as DataTable;
            
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                bool item_checked;
                object rowCurrCell = dt.Rows[i][CHECK_BOX_HEADER];
                if (rowCurrCell is bool)
                {
                    item_checked = (bool)rowCurrCell;
                    if (item_checked)
                    {
                        ret.Add(i);
                    }
                }
            }

            return ret;
        }

        private void FilterDataView_CellMouseClick(object sender, DataGridViewCellMouseEventArgs e)
        {
            if (!AddCheckBoxes)
            {
                return;
            }

            

            // Stays true only when neither the single-selection rule nor the maximum rule has
            // already handled the click. In that case the clicked checkbox is simply inverted at
            // the end.
            bool updateBind = true;

            if (SingleCheckboxSelection)
            {
                foreach (DataRow row in (_bs.DataSource as DataTable).Rows)
                {
                    // ItemArray[1] is the Value column when checkboxes exist. Every row whose
                    // display text equals the clicked row's text is checked, so duplicate texts
                    // are all checked together.
                    if (row.ItemArray[1].ToString() == Rows[CurrentCell.RowIndex].Cells[1].Value.ToString())
                    {
                        row[CHECK_BOX_HEADER] = true;
                    }
                    else
                    {
                        row[CHECK_BOX_HEADER] = false;
                    }
                }

                updateBind = false;
            }
            else if (MaxSelectedItems.HasValue)
            {
                var itms = GetCheckedLineItems();
                var idx = CurrentCell.RowIndex;
                // The count is taken from the underlying table when the click happens. If it is
                // already above the maximum, the clicked row is unchecked instead of toggled.
                if (itms.Count > MaxSelectedItems.Value)
                {
                    // Posted through BeginInvoke so that the uncheck runs after the current click
                    // has finished.
                    BeginInvoke(new Action(() =>
                    {
                        // The handler is detached while the values change and re-attached in
                        // finally, so the change made here cannot set off this handler again.
                        this.CellMouseClick -= FilterDataView_CellMouseClick;
                        try
                        {
                            this.Rows[idx].Cells[0].Value = false;
                            foreach (DataRow row in (_bs.DataSource as DataTable).Rows)
                            {
                                if (row.ItemArray[1].ToString() == this.Rows[idx].Cells[1].Value.ToString())
                                {
                                    row[CHECK_BOX_HEADER] = false;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            ex.LogExceptionError("BeginInvoke->checkbox");
                        }
                        finally
                        {
                            this.CellMouseClick += FilterDataView_CellMouseClick;
                        }

                    }));
                    updateBind = false;
                }
            }

            if (updateBind)
            {
                bool currCellValue = (bool)Rows[CurrentCell.RowIndex].Cells[0].Value;
                Rows[CurrentCell.RowIndex].Cells[0].Value = !currCellValue;
            }
        }

        /// <summary>
        /// A Reset binding means the whole list was rebound, so the read-only state of the
        /// non-checkbox columns is applied again.
        /// </summary>
        private void FilterDataView_DataBindingComplete(object sender, DataGridViewBindingCompleteEventArgs e)
        {
            if (e.ListChangedType == ListChangedType.Reset)
            {
                DisableEditForNonCheckbox();
            }
        }

        private void DisableEditForNonCheckbox()
        {
            foreach (DataGridViewColumn column in Columns)
            {
                if (!(column is DataGridViewCheckBoxColumn))
                {
                    column.ReadOnly = true;
                }
            }
        }

        /// <summary>
        /// Posts UpdateSelectedLabel through BeginInvoke inside Retry.DoWithDelay with a
        /// DateUtils.Milliseconds1 delay. The counts are then recomputed on the UI thread after
        /// this event returns.
        /// </summary>
        private void FilterDataView_CellValueChanged(object sender, DataGridViewCellEventArgs e)
        {
            Retry.DoWithDelay(t =>
            {
                BeginInvoke(new Action(() => UpdateSelectedLabel()));
                return (true);

            }, null, DateUtils.Milliseconds1);
        }

        
        
        /// <summary>
        /// The table is built on a thread-pool thread. Binding and the count update are posted back
        /// to the UI thread with BeginInvoke, and ResumeLayout there pairs with the SuspendLayout
        /// in LoadRowsAndGetDataTable.
        /// </summary>
        public void LoadRows(FilterValues filterValues, FilterValues currentFilterSelectionValues)
        {
            try
            {
                Task.Run(() =>
                {
                    var dt = LoadRowsAndGetDataTable(filterValues, currentFilterSelectionValues);
                    BeginInvoke(new Action(() =>
                    {
                        try
                        {
                            _bs.DataSource = dt;
                            DataSource = _bs;
                            UpdateSelectedLabel();
                        }
                        catch (Exception ex)
                        {
                            ex.LogExceptionError("FilterDataView->Invoke");
                        }
                        finally
                        {
                            ResumeLayout();
                        }

                    })); // no flicks
                });
            }

            catch (Exception ex)
            {
                ex.LogExceptionError("LoadRows error");
            }
            finally
            {
                ResumeLayout();
            }
        }
        
        /// <summary>
        /// Returns null when filterValues is null. Otherwise it builds one row per value, in the
        /// order of filterValues.Values, with the display text from ToDisplayValue and the raw
        /// value kept in HiddenValue.
        /// </summary>
        public DataTable LoadRowsAndGetDataTable(FilterValues filterValues, FilterValues currentFilterSelectionValues)
        {
            SuspendLayout();
            _currentFilterValues = filterValues;
            _currentFilterSelectionValues = currentFilterSelectionValues;
            SafeClearRows();

            if (_currentFilterValues == null)
            {
                return null;
            }

            DataTable dt = new DataTable();

            var idx = 0;

            // The column order here must match the positional ItemArray below and the ItemArray[1]
            // lookups in the click handler.
            if (AddCheckBoxes)
            {
                dt.AddColumnIfNotExists(CHECK_BOX_HEADER, typeof(bool));//CheckBox
            }

            dt.AddColumnIfNotExists(CHECK_BOX_VALUE, typeof(string)); //Value
            dt.AddColumnIfNotExists(CHECK_BOX_HIDDEN_VALUE, typeof(object)); //HiddenValue


            foreach (var filterValue in filterValues.Values)
            {
                var key = filterValues.ToDisplayValue(filterValue);
                var itemChecked = false;
                var isEmptyText = false;

                if (key.IsBlankOrNull())
                {
                    idx = 0;
                    isEmptyText = true;
                }

                // In single mode, a value is checked only if the current selection contains it,
                // and a null selection checks nothing. In multi mode, a null selection falls back
                // to DefaultCheckedItemValue. For example, with no selection and the default true,
                // every row starts checked.
                if (SingleCheckboxSelection)
                {
                    itemChecked = _currentFilterSelectionValues?.HasValue(filterValue) ?? false;
                }
                else
                {
                    itemChecked = _currentFilterSelectionValues?.HasValue(filterValue) ?? DefaultCheckedItemValue;
                }

                if (isEmptyText && ForceCheckNullValues)
                {
                    itemChecked = true;
                }

                var row = dt.NewRow();
                if (AddCheckBoxes)
                {
                    row.ItemArray = new object[] { itemChecked, key, filterValue };
                }
                else
                {
                    row.ItemArray = new object[] { key, filterValue };
                }
                dt.Rows.Add(row);

                idx++;
            }

            return dt;
        }

        /// <summary>
        /// Blank or whitespace text clears the row filter. Otherwise it filters Value with a LIKE
        /// pattern; for example, "ab" gives [Value] LIKE '%ab%' after EscapeLikeValue escapes the
        /// text. The counts are refreshed in finally.
        /// </summary>
        public void Filter(string txt)
        {

            try
            {
                

                var dt = _bs.DataSource as DataTable;
                var dv = dt.DefaultView;
                if (StringUtils.IsNullOrWhiteSpace(txt))
                {
                    dv.RowFilter = null;
                }
                else
                {
                    dv.RowFilter = string.Format("[{1}] LIKE '%{0}%'", txt.EscapeLikeValue(), CHECK_BOX_VALUE);

                }
            }
            finally
            {
                UpdateSelectedLabel();
            }
            
        }
        /// <summary>
        /// First sets every row to the opposite state, then sets only the rows the current view
        /// shows. For example, with a text filter showing 3 of 10 rows, SelectAll(true) leaves
        /// those 3 checked and the other 7 unchecked.
        /// </summary>
        public void SelectAll(bool select)
        {
            

            var dt = _bs.DataSource as DataTable;
            
            foreach (DataRow dr in dt.Rows)
            {
                dr[CHECK_BOX_HEADER] = !select;
            }
            
            var dv = dt.DefaultView;
            for (int i = 0; i < dv.Count; i++)
            {
                dv[i][CHECK_BOX_HEADER] = select;
            }
            this.Refresh();

            UpdateSelectedLabel();
        }

        /// <summary>
        /// The checked count covers the whole table, including rows hidden by the text filter. For
        /// example, 10 rows with 4 visible and 6 checked raise (10, 4, 6). With no filter and the
        /// same data, the middle value is 0.
        /// </summary>
        public void UpdateSelectedLabel()
        {
            if (!AddCheckBoxes)
            {
                OnUpdateFilterSelection?.Invoke(0,0,0);
                return;
            }
            DataView view = null;
            try
            {

                // No event is raised before the first table has been bound.
                if (_bs.DataSource == null)
                {
                    return;
                }
                
                var dt = _bs.DataSource as DataTable;
                view = dt.DefaultView;

                OnUpdateFilterSelection?.Invoke(
                    view.Table.Rows.Count, 
                    view.Table.Rows.Count == view.Count ? 0 : view.Count, 
                    view.Table.AsEnumerable()
                        .Where(a => a.Field<bool>(CHECK_BOX_HEADER))?
                        .Count() ?? 0);
            }
            catch (Exception ex)
            {
                ex.LogExceptionError();
            }
            
        }

        

        /// <summary>
        /// In checkbox mode, returns the HiddenValue of every checked row in the whole table,
        /// including rows hidden by the filter. Without checkboxes, returns only the current row's
        /// value, or an empty list when no cell is current. Errors are logged and yield the list
        /// gathered so far.
        /// </summary>
        public List<string> GetSelectedValues(DataTable dt = null)
        {
            List<string> ret = new List<string>();
            DataView view = null;
            try
            {
                if (dt == null)
                {
                    dt = _bs.DataSource as DataTable;
                    
                }

                if (dt != null)
                {
                    view = dt.DefaultView;
                    if (AddCheckBoxes)
                    {
                        foreach (var row in view.Table.AsEnumerable().Where(a => a.Field<bool>(CHECK_BOX_HEADER)))
                        {
                            ret.Add(row[CHECK_BOX_HIDDEN_VALUE].ToStringValueOrDefaultInvalid());
                        }
                    }
                    else
                    {
                        if (CurrentCell != null)
                        {
                            var row = Rows[CurrentCell.RowIndex];
                            ret.Add(row.Cells[CHECK_BOX_HIDDEN_VALUE].Value.ToStringValueOrDefaultInvalid());
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ex.LogExceptionError();
            }

            return ret;

        }
        
        /// <summary>
        /// Clears only _dt. The table bound through _bs is a separate table built by
        /// LoadRowsAndGetDataTable.
        /// </summary>
        public override void SafeClearRows()
        {
            try
            {
                _dt.Rows.Clear();
            }
            catch (Exception ex)
            {
                ex.LogExceptionWarn();
            }
        }

        /// <summary>
        /// After the base clear, fresh BindingSource and DataTable objects replace the old ones.
        /// Until LoadRows binds a new table, _bs has no DataSource.
        /// </summary>
        public override void SafeClearColumnsAndRows()
        {
            
            base.SafeClearColumnsAndRows();
            _bs = new BindingSource();
            _dt = new DataTable();
        }

    }
}
