/*
 * Lists detached objects as check boxes. On Repair or Remove it closes and passes the checked
 * ones, with Context, to whoever subscribed to the matching event; the dialog itself changes
 * nothing in the workbook. Close, or Escape through CancelButton, closes without raising either
 * event.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Interfaces.Repair;
using AddinInterfaces.Models;

namespace AddinMenu.MenuHandlers.Options
{
    /// <summary>
    /// The workbook's objects that lost their place (detached): the user checks some and asks to
    /// repair or to remove them; the menu does the work through the two events.
    /// </summary>
    public class SyncObjectsDlg : Form
    {
        private readonly CheckedListBox _list;
        private List<IDetachedObject> _objects = new List<IDetachedObject>();

        public event Action<ICallContext, List<IDetachedObject>> RepairObjects;
        public event Action<ICallContext, List<IDetachedObject>> RemoveObjects;

        public SyncObjectsDlg()
        {
            Text = "Sync Objects";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(460, 300);
            _list = new CheckedListBox { Location = new Point(8, 8), Size = new Size(444, 250), CheckOnClick = true };
            var repair = new Button { Text = "Repair", Width = 100, Location = new Point(136, 266) };
            var remove = new Button { Text = "Remove", Width = 100, Location = new Point(244, 266) };
            var close = new Button { Text = "Close", Width = 100, Location = new Point(352, 266) };
            repair.Click += (s, e) => Raise(RepairObjects);
            remove.Click += (s, e) => Raise(RemoveObjects);
            close.Click += (s, e) => Close();
            Controls.AddRange(new Control[] { _list, repair, remove, close });
            CancelButton = close;
        }

        public ICallContext Context { get; set; }

        public ControlObjects ControlObjects { get; set; }

        /// <summary>The objects listed, all checked at first.</summary>
        public List<IDetachedObject> DetachedObjects
        {
            get => _objects;
            set
            {
                // A null list is stored as empty, so the getter never returns null. Each
                // assignment rebuilds the check list from scratch with every entry checked.
                _objects = value ?? new List<IDetachedObject>();
                _list.Items.Clear();
                foreach (var detached in _objects)
                {
                    _list.Items.Add(new ListItem(detached), true);
                }
            }
        }

        /// <summary>The objects the user checked.</summary>
        public List<IDetachedObject> CheckedObjects => _list.CheckedItems.Cast<ListItem>().Select(i => i.Object).ToList();

        private void Raise(Action<ICallContext, List<IDetachedObject>> handler)
        {
            var chosen = CheckedObjects;
            // With nothing checked the click is ignored and the dialog stays open, so handlers
            // never receive an empty list.
            if (chosen.Count == 0)
            {
                return;
            }
            // The checked objects were already copied into a new list, and the handler runs after
            // Close. With no subscriber the dialog still closes.
            Close();
            handler?.Invoke(Context, chosen);
        }

        private sealed class ListItem
        {
            public ListItem(IDetachedObject detached) => Object = detached;

            public IDetachedObject Object { get; }

            /// <summary>
            /// CheckedListBox shows each entry's ToString, so the description is listed, or the
            /// name when there is no description.
            /// </summary>
            public override string ToString() => Object.Description ?? Object.Name;
        }
    }
}
