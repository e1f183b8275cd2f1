/*
 * Base DataGridView for subclasses. It provides helpers that build preset columns and clear-up
 * methods that log failures instead of throwing. The column helpers only build and return a
 * column, and the caller adds it to Columns. The Safe methods catch any exception from clearing
 * and log it as a warning, so a failed clear leaves the grid as it was and the caller carries on.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace DotNetUtils.Grid;

public abstract class GridViewBase : DataGridView
{
    /// <summary>
    /// Hook for subclasses; it does nothing here.
    /// </summary>
    public virtual void Init()
    {

    }
    protected DataGridViewCheckBoxColumn CreateCheckBoxButton(string colHeaderText)
    {
        // TrueValue and FalseValue make checked cells hold the bool values true and false. Only
        // Name is set, not HeaderText.
        var checkColumn = new DataGridViewCheckBoxColumn
        {
            Name = colHeaderText,
            Width = 50,
            TrueValue = true,
            FalseValue = false
        };
        return checkColumn;
    }

    protected DataGridViewButtonColumn CreateDeleteButton(string colHeaderText)
    {
        // With UseColumnTextForButtonValue, every button shows the column's Text, here the header
        // string, whatever value the cell holds.
        var btnDelete = new DataGridViewButtonColumn
        {
            Name = colHeaderText,
            HeaderText = colHeaderText,
            Text = colHeaderText,
            UseColumnTextForButtonValue = true
        };

        return btnDelete;
    }
    protected DataGridViewTextBoxColumn CreateTextBoxColumn(string colHeaderText)
    {
        var checkColumn = new DataGridViewTextBoxColumn
        {
            Width = 120,
            HeaderText = colHeaderText,
            Name = colHeaderText
        };

        return checkColumn;
    }
    /// <summary>
    /// The items are copied into the column's list, so changing the list later does not change the
    /// column.
    /// </summary>
    protected DataGridViewComboBoxColumn CreateComboBoxColumn(string colHeaderText, List<string> items)
    {
        var col = new DataGridViewComboBoxColumn
        {
            HeaderText = colHeaderText,
            Width = 60,
            Name = colHeaderText,
            DisplayStyle = DataGridViewComboBoxDisplayStyle.Nothing
        };

        col.Items.AddRange(items.ToArray());

        return col;
    }
    protected DataGridViewImageColumn CreateGraphicsColumn(string name)
    {
        return new DataGridViewImageColumn()
        {
            Name       = name,
            HeaderText = name,
            Width      = 48
        };
    }
    public virtual void SafeClearRows()
    {
        try
        {
            // Rows.Clear can throw, for example when the grid is bound to a data source. The
            // exception is logged here and not passed on.
            Rows.Clear();
        }
        catch (Exception e)
        {
            e.LogExceptionWarn("SafeClearRows");
        }
    }
    
    /// <summary>
    /// Clears rows, then columns; failures are logged as warnings
    /// </summary>
    public virtual void SafeClearColumnsAndRows()
    {
        // Rows are cleared first, and columns are then cleared even if clearing the rows failed.
        SafeClearRows();
        try
        {
            Columns.Clear();
        }
        catch (Exception e)
        {
            e.LogExceptionWarn("SafeClearRows");
        }
    }
}
