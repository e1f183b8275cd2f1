/*
 * Bundles what the range picker opens with: control objects, call context, a validator for the
 * picked cells, the owner window, which objects may be picked and a starting selection.
 */
using System.Windows.Forms;
using AddinInterfaces.Interfaces;
using ExcelExtensions;

namespace AddinInterfaces.Models
{
    /// <summary>
    /// What IRangeUserSelection.UserSelectRange needs to open the range picker.
    /// </summary>
    public class RangeUserSelectionParams
    {
        public ControlObjects Ctrl { get; set; }
        public ICallContext Context { get; set; }
        public SelectionValidator CellsSelectionValidator { get; set; }
        public IWin32Window OwnerWindow { get; set; }
        public AllowedSelectedObjects AllowedSelectedObjects { get; set; }
        public ISelectedObject InitialSelection { get; set; }
    }
}
