/*
 * Small always-on-top window that follows a cell selection made in Excel through SelectionHelper.
 * The address box is refreshed each time the form is activated and again on OK. Only a selection
 * with a selected object raises OnSelectionCompletedEvent, after which the form closes.
 */
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using ExcelExtensions;
using System;
using System.Windows.Forms;

namespace AddinExcelMenu.MenuHandlers.DynamicRanges
{
    /// <summary>
    /// Modeless range picker: shows the address the selection helper holds while the user selects
    /// cells in Excel; OK raises OnSelectionCompletedEvent and closes.
    /// </summary>
    public partial class RangeSelectorForm : Form
    {
        private readonly SelectionHelper _selectionHelper;
        private readonly TextBox _address = new TextBox { Dock = DockStyle.Top, ReadOnly = true };
        private readonly Button _ok = new Button { Text = "OK", Dock = DockStyle.Right };
        private readonly Button _cancel = new Button { Text = "Cancel", Dock = DockStyle.Right };

        public ICallContext Context { get; set; }
        public ControlObjects ControlObjects { get; set; }
        public event Action OnSelectionCompletedEvent;

        public RangeSelectorForm(SelectionHelper selectionHelper)
        {
            _selectionHelper = selectionHelper;
            Text = "Select range";
            // Keeps the form above the Excel window while the user clicks cells there.
            TopMost = true;
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            ClientSize = new System.Drawing.Size(320, 56);
            var buttons = new Panel { Dock = DockStyle.Bottom, Height = 28 };
            buttons.Controls.Add(_ok);
            buttons.Controls.Add(_cancel);
            Controls.Add(buttons);
            Controls.Add(_address);
            AcceptButton = _ok;
            CancelButton = _cancel;
            _ok.Click += (s, e) => CompleteSelection();
            _cancel.Click += (s, e) => Close();
            // Coming back to the form after selecting in Excel shows the helper's latest address.
            Activated += (s, e) => _address.Text = _selectionHelper?.Address;
        }

        private void CompleteSelection()
        {
            _address.Text = _selectionHelper?.Address;
            // With nothing selected the form stays open and no event fires, so OK can be pressed
            // again after selecting.
            if (_selectionHelper?.SelectedObject == null)
                return;
            // Handlers run before Close, while the form is still open; Cancel closes without
            // raising the event.
            OnSelectionCompletedEvent?.Invoke();
            Close();
        }
    }
}
