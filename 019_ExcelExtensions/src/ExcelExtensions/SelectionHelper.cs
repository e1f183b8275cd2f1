using System;
using Microsoft.Office.Interop.Excel;

namespace ExcelExtensions
{
    /// <summary>
    /// Checks a selected range; a false return rejects it, with errMsg telling the user why.
    /// </summary>
    public delegate bool SelectionValidator(Range range, ref string errMsg);

    /// <summary>
    /// Follows the user's selection in Excel while a picker is open: each selection change that
    /// the allowed kinds and the validator accept becomes SelectedObject; a rejected one clears it.
    /// Given no initial selection, it starts from the application's current one, checked as a change is.
    /// </summary>
    public class SelectionHelper : IDisposable
    {
        private readonly Application _app;
        private readonly SelectionValidator _validator;
        private readonly AllowedSelectedObjects _allowed;
        private bool _hooked;

        public event Action<string, string, string, string> OnSelectionChangeHandler;

        public SelectionHelper(Application app, SelectionValidator validator, AllowedSelectedObjects allowed, ISelectedObject initialSelection)
        {
            _app = app;
            _validator = validator;
            _allowed = allowed;
            SelectedObject = initialSelection;
            if (_app != null)
            {
                if (initialSelection == null)
                {
                    OnSheetSelectionChange(null, _app.Selection as Range);
                }
                _app.SheetSelectionChange += OnSheetSelectionChange;
                _hooked = true;
            }
        }

        public ISelectedObject SelectedObject { get; private set; }

        public string Address => SelectedObject?.Address;

        private void OnSheetSelectionChange(object sheet, Range target)
        {
            string errMsg = null;
            string typeName = "Range";
            Chart chart = (_allowed & AllowedSelectedObjects.Chart) != 0 ? _app.ActiveChart : null;
            if (chart != null)
            {
                SelectedObject = new SelectedChart(chart);
                typeName = "Chart";
            }
            else if ((_allowed & AllowedSelectedObjects.Range) != 0 && target != null
                     && (_validator == null || _validator(target, ref errMsg)))
            {
                SelectedObject = new SelectedRange(target);
            }
            else
            {
                SelectedObject = null;
            }
            string filePath = null;
            try
            {
                filePath = _app.ActiveWorkbook?.FullName;
            }
            catch (Exception)
            {
            }
            OnSelectionChangeHandler?.Invoke(Address, typeName, errMsg, filePath);
        }

        /// <summary>
        /// Stops following the selection and drops what was selected.
        /// </summary>
        public void Clear()
        {
            Dispose();
            SelectedObject = null;
        }

        public void Dispose()
        {
            if (_hooked)
            {
                _app.SheetSelectionChange -= OnSheetSelectionChange;
                _hooked = false;
            }
        }
    }
}
