using System;
using AddinInterfaces.Models.Widgets;
using DotNetUtils;
using ExcelExtensions;
using Excel = Microsoft.Office.Interop.Excel;

namespace TelteBex
{
    /// <summary>
    /// Clears a table widget's drawn list before it is drawn again. Init finds the widget's list in
    /// the workbook; Clear empties its data rows, or with fullClear removes the whole list and its
    /// cells; clearValidations also drops the data validation of its cells.
    /// </summary>
    public class WidgetClear
    {
        public Widget Widget { get; set; }
        public Excel.Workbook Workbook { get; set; }
        public Excel.Application App { get; set; }

        private Excel.ListObject _listObject;

        /// <summary>False when the widget has no list in the workbook: nothing to clear or redraw.</summary>
        public bool Init()
        {
            try
            {
                if (Widget == null || Workbook == null || string.IsNullOrEmpty(Widget.ListName))
                {
                    return false;
                }
                _listObject = Workbook.GetListObjectByName(Widget.ListName);
                return _listObject != null;
            }
            catch (Exception ex)
            {
                ex.LogExceptionWarn($"WidgetClear.Init key={Widget?.Key}");
                return false;
            }
        }

        public void Clear()
        {
            Clear(false, false);
        }

        public void Clear(bool fullClear, bool clearValidations = false)
        {
            if (_listObject == null)
            {
                return;
            }
            try
            {
                var range = fullClear ? _listObject.Range : _listObject.DataBodyRange;
                if (clearValidations)
                {
                    range?.Validation?.Delete();
                }
                if (fullClear)
                {
                    _listObject.Delete();
                    range?.ClearContents();
                    _listObject = null;
                }
                else
                {
                    range?.ClearContents();
                }
            }
            catch (Exception ex)
            {
                ex.LogExceptionWarn($"WidgetClear.Clear key={Widget?.Key}");
            }
        }
    }
}
