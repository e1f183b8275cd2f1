/*
 * Lists workbook names in a fixed-size dialog and acts on the selected one. Assigning Items
 * refills the list box from the collection and shows each entry's DisplayName. Go to and Remove
 * work through the Excel name object that the selected entry carries. Errors from Excel are
 * logged, and Remove also shows its errors to the user.
 */
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using DotNetUtils;
using System;
using System.Windows.Forms;

namespace AddinMenu
{
    /// <summary>
    /// The list of the workbook names a command made (roll-forward objects, refresh triggers):
    /// Go to selects a name's range, Remove deletes the name from the workbook.
    /// </summary>
    public class ManageNamedRangeObjects : Form
    {
        private readonly ListBox _list;
        /// <summary>
        /// This is the collection the caller passed in; removals are applied both here and to the
        /// list box so the two stay in step.
        /// </summary>
        private NamedRangeItems _items;

        public ManageNamedRangeObjects()
        {
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            MinimizeBox = false;
            MaximizeBox = false;
            ClientSize = new System.Drawing.Size(420, 260);
            _list = new ListBox { Dock = DockStyle.Top, Height = 220, DisplayMember = nameof(NamedRangeItem.DisplayName) };
            var goTo = new Button { Text = "Go to", Width = 90, Location = new System.Drawing.Point(130, 228) };
            var remove = new Button { Text = "Remove", Width = 90, Location = new System.Drawing.Point(225, 228) };
            // Close ends the dialog through its DialogResult; Esc does the same, through
            // CancelButton.
            var close = new Button { Text = "Close", Width = 90, Location = new System.Drawing.Point(320, 228), DialogResult = DialogResult.OK };
            goTo.Click += (s, e) => GoToSelected();
            remove.Click += (s, e) => RemoveSelected();
            Controls.Add(goTo);
            Controls.Add(remove);
            Controls.Add(close);
            Controls.Add(_list);
            CancelButton = close;
        }

        public ICallContext Context { get; set; }

        public ControlObjects ControlObjects { get; set; }

        public NamedRangeItems Items
        {
            get => _items;
            set
            {
                // A null value becomes an empty collection. Before Items is set the list box is
                // empty, so RemoveSelected cannot reach _items while it is null.
                _items = value ?? new NamedRangeItems();
                _list.Items.Clear();
                // The list box holds the same item objects as the collection, which is what lets
                // RemoveSelected remove an item from both.
                _items.ForEach(i => _list.Items.Add(i));
            }
        }

        /// <summary>Activates the sheet of the selected name and selects its range.</summary>
        public void GoToSelected()
        {
            try
            {
                // With nothing selected, or a name without an object or range, the steps below do
                // nothing. Any Excel error is logged and not rethrown.
                var range = (_list.SelectedItem as NamedRangeItem)?.Object?.RefersToRange;
                // The sheet is activated first because Excel cannot select a range on a sheet that
                // is not active.
                range?.Worksheet.Activate();
                range?.Select();
            }
            catch (Exception e)
            {
                ExceptionUtils.LogExceptionError(e, nameof(GoToSelected));
            }
        }

        /// <summary>Deletes the selected name from the workbook and drops it from the list.</summary>
        public void RemoveSelected()
        {
            if (!(_list.SelectedItem is NamedRangeItem item))
            {
                return;
            }

            try
            {
                // The name is deleted from the workbook first; if that throws, both the collection
                // and the list stay unchanged.
                item.Object.Delete();
                _items.Remove(item);
                _list.Items.Remove(item);
            }
            catch (Exception e)
            {
                ExceptionUtils.LogExceptionError(e, nameof(RemoveSelected));
                ControlObjects?.Alerts?.ErrorMessage(e.Message, false);
            }
        }
    }
}
