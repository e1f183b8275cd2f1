using System.Collections;
using System.Windows.Forms;

namespace Talvezo.DotNet.WinUtils.WinForms
{
    /// <summary>
    /// This class is an implementation of the 'IComparer' interface.
    /// </summary>
    public class ListViewColumnSorter : IComparer
    {
        /// <summary>
        ///  Specifies the column to be sorted
        /// </summary>
        private int ColumnToSort;

        /// <summary>
        /// Specifies the order in which to sort (i.e. 'Ascending').
        /// </summary>
        private SortOrder OrderOfSort;

        /// <summary>
        /// Case insensitive comparer object
        /// </summary>
        private readonly CaseInsensitiveComparer ObjectCompare;

        /// <summary>
        /// Class constructor.  Initializes various elements
        /// </summary>
        public ListViewColumnSorter()
        {
            // Initialize the column to '0'
            ColumnToSort = 0; // Initialize the sort order to 'none'

            // With SortOrder.None, Compare returns 0 for every pair, so sorting does nothing until
            // Order is set.
            OrderOfSort = SortOrder.None;
            // Initialize the CaseInsensitiveComparer object

            ObjectCompare = new CaseInsensitiveComparer();

        }

        /// <summary>
        /// Override to supply the text that is compared. The base reads SubItems[ColumnToSort],
        /// which throws if the item has fewer subitems.
        /// </summary>
        public virtual string GetFormattedText(int column, ListViewItem item)
        {
            return item.SubItems[ColumnToSort].Text;
        }
        /// <summary>
        /// This method is inherited from the IComparer interface.  It compares the two objects passed using a case insensitive comparison.
        /// </summary>
        /// <param name="x">First object to be compared</param>
        /// <param name="y">Second object to be compared</param>
        /// <returns>The result of the comparison. "0" if equal, negative if 'x' is less than 'y' and positive if 'x' is greater than 'y'</returns>
        public int Compare(object? x, object? y)
        {
            int compareResult;

            // Cast the objects to be compared to ListViewItem objects
            var listviewX = (ListViewItem)x;

            // Arguments that are not ListViewItem throw InvalidCastException.
            var listviewY = (ListViewItem)y;

            // Comparison is on text, so numbers sort as strings: "10" comes before "9".
            var xx = GetFormattedText(ColumnToSort, listviewX);
            var yy = GetFormattedText(ColumnToSort, listviewY);
            // Compare the two items
            compareResult = ObjectCompare.Compare(xx, yy);

            // Calculate correct return value based on object comparison
            if (OrderOfSort == SortOrder.Ascending)
            {
                // Ascending sort is selected,  return normal result of compare operation
                return compareResult;
            }
            else if (OrderOfSort == SortOrder.Descending)
            {
                // Descending sort is selected, return negative result of compare operation
                return (-compareResult);
            }
            else
            {
                // Return '0' to indicate they are equal
                return 0;
            }
        }

        /// <summary>
        /// Gets or sets the number of the column to which to apply the sorting operation (Defaults to '0').
        /// </summary>
        public int SortColumn
        {
            // Changing SortColumn or Order does not resort; the ListView must sort again.
            set
            {
                ColumnToSort = value;
            }
            get
            {
                return ColumnToSort;
            }
        }

        /// <summary>
        /// Gets or sets the order of sorting to apply (for example, 'Ascending' or 'Descending').
        /// </summary>
        public SortOrder Order
        {
            set
            {
                OrderOfSort = value;
            }
            get
            {
                return OrderOfSort;
            }
        }

    }
}
