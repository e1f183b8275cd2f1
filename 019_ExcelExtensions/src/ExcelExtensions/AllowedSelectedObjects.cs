using System;

namespace ExcelExtensions
{
    /// <summary>
    /// What a SelectionHelper takes as the user's selection.
    /// </summary>
    [Flags]
    public enum AllowedSelectedObjects
    {
        Range = 1,
        Cells = Range,
        Chart = 2,
        RangeOrChart = Range | Chart
    }
}
