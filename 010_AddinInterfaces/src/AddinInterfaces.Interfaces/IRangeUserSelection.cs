using System.Threading.Tasks;
using AddinInterfaces.Models;
using ExcelExtensions;

namespace AddinInterfaces.Interfaces
{
    /// <summary>
    /// Lets a command ask the user to pick a range; the menu manager hands it to every handler.
    /// </summary>
    public interface IRangeUserSelection
    {
        Task<ISelectedObject> UserSelectRange(RangeUserSelectionParams selectionParams);
    }
}
