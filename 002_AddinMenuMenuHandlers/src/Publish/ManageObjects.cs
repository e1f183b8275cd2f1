/*
 * Shows the published items in a list while a SelectionHelper follows the Excel selection, so the
 * buttons are enabled from both the chosen item and what is selected on the sheet. Change range
 * and Delete first ask ControlObjects.PublishObjectData to do the work, and they update the local
 * copy and the list only when that call reports success. The helper is created at Load and cleared
 * when the form closes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using DotNetUtils;
using ExcelExtensions;

namespace AddinMenu.MenuHandlers.Publish
{
    /// <summary>
    /// The list of the workbook's published items (ranges and charts): Go to selects an item,
    /// Change range moves it to the current selection, Delete removes it here and on its dashboard.
    /// </summary>
    public class ManageObjects : ManageObjectBase<PublishItem, PublishItems>
    {
        private readonly ListBox _list;
        private readonly Label _status;
        private readonly Button _goTo;
        private readonly Button _changeRange;
        private readonly Button _delete;
        /// <summary>
        /// Holds the collection the caller assigned to PublishedItems, so items removed here are
        /// gone from the caller's collection as well.
        /// </summary>
        private PublishItems _items;

        public ManageObjects()
        {
            Text = "Manage Published Items";
            ClientSize = new Size(460, 300);
            _status = new Label { Dock = DockStyle.Top, Height = 24 };
            _list = new ListBox { Location = new Point(8, 28), Size = new Size(444, 230) };
            _goTo = new Button { Text = "Go to", Width = 100, Location = new Point(8, 266) };
            _changeRange = new Button { Text = "Change range", Width = 100, Location = new Point(116, 266) };
            _delete = new Button { Text = "Delete", Width = 100, Location = new Point(224, 266) };
            var close = new Button { Text = "Close", Width = 100, Location = new Point(352, 266) };
            _list.SelectedIndexChanged += (s, e) => EnableDisable();
            _goTo.Click += (s, e) => SelectedObject?.Select();
            _changeRange.Click += (s, e) => ChangeRange();
            _delete.Click += async (s, e) => await DeleteSelected();
            close.Click += (s, e) => Close();
            Controls.AddRange(new Control[] { _status, _list, _goTo, _changeRange, _delete, close });
            Load += ManageObjects_Load;
            FormClosed += (s, e) => _selectionHelper?.Clear();
        }

        public PublishItems PublishedItems
        {
            get => _items;
            // A null assignment is stored as an empty collection, so Fill and Remove always have a
            // list to work on.
            set => _items = value ?? new PublishItems();
        }

        private void ManageObjects_Load(object sender, EventArgs e)
        {
            // Context must be set before the form is shown. Each selection change on the sheet
            // re-runs EnableDisable.
            _selectionHelper = new SelectionHelper(Context.RunningApp.App.AsExcelApp(), null, AllowedSelectedObjects.RangeOrChart, null);
            _selectionHelper.OnSelectionChangeHandler += (address, typeName, errMsg, filePath) => EnableDisable();
            Init(_list, _status);
            _list.Items.Clear();
            Fill(_items, null);
            EnableDisable();
        }

        protected override void EnableDisable()
        {
            base.EnableDisable();
            _goTo.Enabled = SelectedObject != null;
            _delete.Enabled = SelectedObject != null;
            // Change range needs a range item chosen and a range selected on the sheet. A chart
            // item or a chart selection keeps it disabled, which is also what lets ChangeRange
            // cast the selection to SelectedRange.
            _changeRange.Enabled = SelectedObject is PublishRangeItem && _selectionHelper?.SelectedObject is SelectedRange;
        }

        private void ChangeRange()
        {
            var item = SelectedObject;
            try
            {
                // The name wants the address on the sheet, not the selection's external one.
                var address = ((SelectedRange)_selectionHelper.SelectedObject).Range.TryGetAddress();
                if (ControlObjects.PublishObjectData.EditPublishItemRange(Context, item, address,
                        new AnalyticsDataExcel(AnalyticsConstants.OPEN_PUBLISH_MANAGEMENT, Context)))
                {
                    // The local item is updated only after the edit reports success, so a refused
                    // edit leaves the list showing the old address.
                    item.Address = address;
                    ReloadList();
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and shown to the user, and the item and list stay as they
                // were.
                ControlObjects.Alerts.ErrorMessage(ExceptionUtils.LogExceptionError(ex, "ManageObjects.ChangeRange"), false);
            }
        }

        private async System.Threading.Tasks.Task DeleteSelected()
        {
            var item = SelectedObject;
            try
            {
                if (await ControlObjects.PublishObjectData.DeletePublishItem(Context, item, true,
                        new AnalyticsDataExcel(AnalyticsConstants.OPEN_PUBLISH_MANAGEMENT, Context)))
                {
                    // Removed from the local collection only once the delete call returns true.
                    _items.Remove(item);
                    ReloadList();
                }
            }
            catch (Exception ex)
            {
                ControlObjects.Alerts.ErrorMessage(ExceptionUtils.LogExceptionError(ex, "ManageObjects.Delete"), false);
            }
        }

        private void ReloadList()
        {
            _list.Items.Clear();
            // The refill can leave a different selection in the list, so EnableDisable follows to
            // match the buttons to it.
            Fill(_items, null);
            EnableDisable();
        }
    }
}
