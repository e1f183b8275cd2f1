/*
 * Represents a workbook object chosen for publishing, tied to a server widget schema once that is
 * loaded. The base type holds the name, sheet, address and dashboard, and derives Id and IsLinked
 * from WidgetSchema. While no explicit display name is set, it falls back to a type-specific one.
 * PublishRangeItem implements this for an Excel Name: selecting it activates the parent sheet and
 * then the range. Updating it repoints the Name at a newly selected range and records that range's
 * address.
 */
using DotNetUtils;
using ExcelExtensions;
using Microsoft.Office.Interop.Excel;

namespace AddinInterfaces.Models
{
    public abstract class PublishItem
    {
        private string _displayName = string.Empty;

        public PublishSelectorType Type { get; set; }

        public WidgetSchema WidgetSchema { get; set; }

        public string Name { get; set; }
        public object Object { get; set; }

        /// <summary>
        /// A blank stored name makes every read call GetDisplayName again. This covers the initial
        /// empty string and any whitespace-only value.
        /// </summary>
        public string DisplayName { get => _displayName.IsNullOrWhiteSpace() ? GetDisplayName() : _displayName;
            set => _displayName = value; }

        public string Sheet { get; set; }
        public string Address { get; set; }

        /// <summary>The dashboard the item's widget stands on, once loaded from the server.</summary>
        public int? DashboardId { get; set; }
        public string DashboardName { get; set; }

        /// <summary>The server widget of the item (0 until its schema is loaded).</summary>
        public int Id => WidgetSchema?.Id ?? 0;

        /// <summary>An item is linked when the server still holds a widget for it.</summary>
        public bool IsLinked => WidgetSchema != null;

        public string WorksheetName => Sheet;

        public abstract void Select();
        protected abstract string GetDisplayName();

        public abstract void UpdateObject(ISelectedObject selectionHelperSelectedObject);


    }

    public class PublishRangeItem : PublishItem
    {
        public override void Select()
        {
            try
            {
                // Only a workbook Name can be selected, and other objects are ignored. Failures
                // are logged rather than thrown.
                if (!(Object is Microsoft.Office.Interop.Excel.Name name))
                    return;

                var range = name.RefersToRange;

                if (range.IsNullOrEmpty())
                    return;

                // The sheet is selected first because Excel rejects Range.Select on a sheet that
                // is not active.
                var sheet = range.TryGetParentSheet();
                sheet?.Select();
                range.Select();
            }
            catch (System.Exception e)
            {
                e.LogExceptionError("Select Range");
            }
        }

        protected override string GetDisplayName()
        {
            // Gives e.g. "Sales (range =Sheet1!$A$1:$B$5)". An Object that is not a Name leaves
            // both name parts empty.
            if (Object != null)
                return $"{(Object as Microsoft.Office.Interop.Excel.Name)?.Name} ({PublishSelectorType.range} {(Object as Microsoft.Office.Interop.Excel.Name)?.RefersTo})";
            return "";
        }


        /// <summary>
        /// Expects a SelectedRange, and Object must be a Name; anything else makes a cast throw.
        /// The address is re-read from the new range, so Address follows the Name.
        /// </summary>
        public override void UpdateObject(ISelectedObject selectionHelperSelectedObject)
        {
            SelectedRange selectedRange = (SelectedRange) selectionHelperSelectedObject;
            ((Microsoft.Office.Interop.Excel.Name) Object).RefersTo = selectedRange.Range;
            Address = selectedRange.Range.TryGetAddress();
        }
    }
}
