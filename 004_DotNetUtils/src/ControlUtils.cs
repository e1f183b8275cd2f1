/*
 * Pairs a display name with a value for list controls, and counts, checks or unchecks
 * CheckedListBox items from a start index onward.
 */
using System.Windows.Forms;

namespace DotNetUtils
{
    public class ControlItem<T>
    {
        public ControlItem(string friendlyName, T value)
        {
            FriendlyName = friendlyName;
            Value = value;
        }

        public string FriendlyName { get; set; }
        public T Value { get; set; }

        public override string ToString()
        {
            // List controls show items through ToString, so a null name displays as empty text.
            return FriendlyName ?? "";
        }
    }

    public static class ControlsExtensions
    {
        /// <summary>
        /// Items before startCount are neither counted nor changed, here or in the two methods
        /// below; indeterminate items are not counted.
        /// </summary>
        public static int GetCheckedItemsCount(this CheckedListBox list, int startCount = 0)
        {
            var cnt = 0;
            for (var i = startCount; i < list.Items.Count; i++)
                if (list.GetItemCheckState(i) == CheckState.Checked)
                    cnt++;
            return cnt;
        }

        public static void CheckAllItems(this CheckedListBox list, int startCount = 0)
        {
            for (var i = startCount; i < list.Items.Count; i++)
                list.SetItemCheckState(i, CheckState.Checked);
        }

        public static void UnCheckAllItems(this CheckedListBox list, int startCount = 0)
        {
            for (var i = startCount; i < list.Items.Count; i++)
                list.SetItemCheckState(i, CheckState.Unchecked);
        }
    }
}
