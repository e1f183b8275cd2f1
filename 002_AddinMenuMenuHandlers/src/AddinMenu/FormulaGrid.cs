/*
 * A grid editor for formula parameters in which each row pairs a parameter name, picked from the
 * widget schema's axis names, with a value and a delete button. Init needs Widget, ControlObjects
 * and FormulaParams set beforehand, because it builds the columns from Widget and loads the rows
 * from FormulaParams. Cell edits copy row values back into the matching FormulaParams entries and
 * raise OnFormulaChanged with the whole collection.
 */
using AddinInterfaces.Models;
using AddinInterfaces.Models.Widgets;
using DotNetUtils;
using DotNetUtils.Grid;
using System;
using System.Linq;
using System.Windows.Forms;

namespace AddinMenu
{
    public class FormulaGrid : GridViewBase
    {
        public static string HEADER_PARAM = "Param";
        public static string HEADER_VALUE = "Value";
        public static string HEADER_DELETE = "Delete";

        public Widget Widget { get; set; }
        public ControlObjects ControlObjects { get; set; }
        public DrillDownDimensions FormulaParams { get; set; }
        public delegate void OnFormulaParamsChanged(DrillDownDimensions formulaParams);
        /// <summary>
        /// Raised after a cell value change, once matching row values have been written into the
        /// same FormulaParams instance.
        /// </summary>
        public event OnFormulaParamsChanged OnFormulaChanged;
        public override void Init()
        {
            AutoGenerateColumns = false;

            // The parameter column offers only the names of all axes in the widget's schema.
            Columns.Add(CreateComboBoxColumn(HEADER_PARAM, Widget.Schema.AllAxises.Select(s => s.Name).ToList()));           
            Columns.Add(CreateTextBoxColumn(HEADER_VALUE));
            Columns.Add(CreateDeleteButton(HEADER_DELETE));
            CellClick += FormulaGrid_CellClick;
            DefaultValuesNeeded += FormulaGrid_DefaultValuesNeeded;
            CellValidating += FormulaGrid_CellValidating;
            CellValueChanged += FormulaGrid_CellValueChanged;   
            LoadRows();
        }

        private void FormulaGrid_CellValueChanged(object sender, DataGridViewCellEventArgs e)
        {
            RecalcFunction();
        }

        private void RecalcFunction()
        {
            // Rows with an empty name or value are skipped, and names matching no parameter are
            // ignored, so edits never add parameters.
            foreach (var row in Rows)
            {
                var pullParam = ((DataGridViewRow)row).Cells[0].Value;
                var pullValue = ((DataGridViewRow)row).Cells[1].Value;
                if (pullParam != null && pullValue != null)
                {
                    // Only the first parameter with the row's name receives the value, stored as
                    // the cell's raw object without conversion.
                    var fp = FormulaParams.FirstOrDefault(a => a.Name == pullParam.ToString());
                    if(fp != null)
                    {
                        fp.Value = pullValue;
                    }
                }
            }
            if (OnFormulaChanged != null)
            {
                OnFormulaChanged(FormulaParams);
            }
        }

        private void FormulaGrid_CellValidating(object sender, DataGridViewCellValidatingEventArgs e)
        {
            var point = this.PointToClient(Cursor.Position);
            var hit = HitTest(point.X, point.Y);
            if (hit.Type != DataGridViewHitTestType.Cell) return;
            var colIndex = hit.ColumnIndex;
            var delIndex = Columns[HEADER_DELETE].Index;
        }

        private void FormulaGrid_DefaultValuesNeeded(object sender, DataGridViewRowEventArgs e)
        {
        }

        public void LoadRows()
        {
            try
            {
                // Rows are added in FormulaParams order. A null FormulaParams or a failing add is
                // logged as "LoadRows error" instead of thrown, which keeps the rows added so far.
                foreach (var formulaParam in FormulaParams)
                {
                    Rows.Add(new object[] { formulaParam.Name, formulaParam.Value, CreateDeleteButton(HEADER_DELETE) });
                }
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, "LoadRows error");
            }
        }

        private void FormulaGrid_CellClick(object sender, DataGridViewCellEventArgs e)
        {
            // Header clicks report index -1 and are ignored.
            if (e.ColumnIndex < 0 || e.RowIndex < 0)
                return;
            // Only the delete column reacts, and never on the new-row placeholder.
            if (Rows[e.RowIndex].IsNewRow ||
                Columns[e.ColumnIndex].Name != HEADER_DELETE)
                return;

            // Deletion goes ahead only after a Yes in a confirmation box that uses localized
            // strings from ControlObjects.RM.
            if (MessageBox.Show(ControlObjects.RM.GetString("ConfirmQuestion"), ControlObjects.RM.GetString("TalveZo"), MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;

            // Removing a row leaves its parameter's value in FormulaParams unchanged, because
            // RecalcFunction only copies values from rows that still exist.
            Rows.RemoveAt(e.RowIndex);
            var current = (DataGridViewCell)null;
            try
            {
                // Entering and ending edit mode commits any pending edit, then the saved current
                // cell is reapplied. If this throws, the saved cell is restored and selected.
                BeginEdit(true);
                current = CurrentCell;
                this.EndEdit();

                CurrentCell = null;
                CurrentCell = current;
            }
            catch
            {
                CurrentCell = current;
                if (CurrentCell != null)
                    CurrentCell.Selected = true;
            }

        }
    }
}
