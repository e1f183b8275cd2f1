using System.Collections.Generic;

namespace AddinInterfaces.Interfaces
{
    /// <summary>
    /// Keeps the cells marked for graphical highlight per file and sheet.
    /// </summary>
    public interface IGraphicHighlight
    {
        IGlobalEventsSubscriber GlobalEvents { get; set; }
        void Init();
        bool IsForGraphicalHighlight(string file, string sheet, string address);
        void ClearGraphicalHighlight(string file, string sheet);
        void AddCellsForGraphicalHighlight(string file, string sheet, HashSet<string> addresses);
    }
}
