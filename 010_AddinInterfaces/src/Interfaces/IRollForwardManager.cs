using AddinInterfaces.Models;
using Microsoft.Office.Interop.Excel;

namespace AddinInterfaces.Interfaces
{
    /// <summary>
    /// Gives the range one period on from the given one.
    /// </summary>
    public delegate Range Move(Range range);

    /// <summary>
    /// Moves a roll-forward named range to the next period and fills the new cells.
    /// </summary>
    public interface IRollForwardManager
    {
        void RollForwardDo(NamedRangeItem rollforwardItem, Move move);
    }
}
