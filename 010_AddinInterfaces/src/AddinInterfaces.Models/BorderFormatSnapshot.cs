using System.Collections.Generic;

namespace AddinInterfaces.Models
{
    /// <summary>
    /// One outer edge of a published range: the border of each cell along it, in the order the cells were walked.
    /// </summary>
    public class BorderFormatSnapshot
    {
        public int EdgeIndex { get; set; }
        public List<CellBorderSnapshot> Cells { get; set; } = new List<CellBorderSnapshot>();

        public CellBorderSnapshot GetCell(int index) => Cells != null && index >= 0 && index < Cells.Count ? Cells[index] : null;
    }
}
