/*
 * Shows the missing items passed to the constructor as a checked list, all checked at the start,
 * and adds the checked ones when the user presses Add. Each item is added through the widget
 * provider one at a time. An added item leaves the list and sets HasNewWidgets; a failed item is
 * counted and stays. The dialog closes with DialogResult.OK only when nothing failed and the list
 * is empty; otherwise it stays open and shows a message.
 */
using AddinInterfaces.Models.Widgets;
using AddinUI;
using DotNetUtils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace AddinMenu.MenuHandlers
{
    /// <summary>
    /// Lists the objects the workbook uses but does not hold (missing functions or screens); the
    /// user checks the ones to add and each is added through the widget provider. HasNewWidgets
    /// tells the caller that something was added, so the data is refreshed.
    /// </summary>
    public class WidgetViewer : AddinBaseForm<EmptyClass, EmptyClasses>
    {
        public enum WidgetSelectorMode
        {
            functions,
            screens
        }

        private readonly CheckedListBox listBoxItems = new CheckedListBox { Dock = DockStyle.Fill, CheckOnClick = true };
        private readonly Label labelInfo = new Label { Dock = DockStyle.Top, Height = 36 };
        private readonly Button buttonAdd = new Button { Text = "Add", AutoSize = true };
        private readonly Button buttonClose = new Button { Text = "Close", AutoSize = true, DialogResult = DialogResult.Cancel };

        public WidgetViewer(IEnumerable<WidgetMissingItem> items)
        {
            Text = "Used objects";
            Width = 480;
            Height = 360;
            StartPosition = FormStartPosition.CenterParent;
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 40 };
            buttons.Controls.Add(buttonClose);
            buttons.Controls.Add(buttonAdd);
            Controls.Add(listBoxItems);
            Controls.Add(labelInfo);
            Controls.Add(buttons);
            CancelButton = buttonClose;

            // A null sequence gives an empty list, and each item is added already checked.
            foreach (var item in items ?? Enumerable.Empty<WidgetMissingItem>())
            {
                listBoxItems.Items.Add(item, true);
            }

            labelInfo.Text = $"{listBoxItems.Items.Count} object(s) are used in this workbook but not added to it. Check the ones to add.";
            buttonAdd.Click += ButtonAdd_Click;
        }

        public WidgetSelectorMode Mode { get; set; }

        /// <summary>True once at least one object was added.</summary>
        public bool HasNewWidgets { get; private set; }

        /// <summary>Adds each checked object; added ones leave the list, the others stay checked.</summary>
        private async void ButtonAdd_Click(object sender, EventArgs e)
        {
            // Add stays disabled while the loop awaits, so a second click cannot start another
            // pass over the same items.
            buttonAdd.Enabled = false;
            int failed = 0;
            try
            {
                // The checked items are copied first, because removing items from the list box
                // while enumerating CheckedItems would break the enumeration.
                foreach (var item in listBoxItems.CheckedItems.Cast<WidgetMissingItem>().ToList())
                {
                    Widget added = null;
                    try
                    {
                        // An exception is logged and then treated like a null result, so one
                        // failing item does not stop the rest.
                        added = await ControlObjects.WP.TryAddMissingObject(Context, item);
                    }
                    catch (Exception ex)
                    {
                        ex.LogExceptionError($"{nameof(WidgetViewer)} -> add {item.Key}");
                    }

                    if (added == null)
                    {
                        failed++;
                        continue;
                    }

                    HasNewWidgets = true;
                    listBoxItems.Items.Remove(item);
                }
            }
            finally
            {
                // Add is enabled again only if items remain, whether or not the loop threw.
                buttonAdd.Enabled = listBoxItems.Items.Count > 0;
            }

            // With three items checked and one failing, for example, two leave the list and the
            // label reads "1 object(s) could not be added."
            labelInfo.Text = failed == 0
                ? "The checked objects were added."
                : $"{failed} object(s) could not be added.";
            if (failed == 0 && listBoxItems.Items.Count == 0)
            {
                DialogResult = DialogResult.OK;
                Close();
            }
        }
    }
}
