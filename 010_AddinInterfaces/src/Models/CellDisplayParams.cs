/*
 * Stores per-cell display settings (optional OLE background and font colours, and a bold flag) in
 * a list that answers any index past its end with the last entry.
 */
using System.Collections.Generic;
using SyncInterfaces;

namespace AddinInterfaces.Models
{
    public class CellDisplayParams : List<CellDisplayParam>
    {
        internal CellDisplayParam GetByIndexOrDefault(int index)
        {
            // An index at or past Count falls back to the last entry, so the list needs at least
            // one entry; for example, index 5 on a three-entry list returns entry 2.
            if (index >= Count)
            {
                return this[Count - 1];
            }
            return this[index];
        }
    }

    public class CellDisplayParam
    {
        public int? OleBackgroundColor { get; set; }

        public bool BoldFont { get; set; }

        public int? OleFontColor { get; set; }
    }

}
