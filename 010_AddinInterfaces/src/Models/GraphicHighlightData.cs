/*
 * Keeps sets of highlighted cell addresses in two nested levels: file name, then sheet name, then
 * a GraphicHighlightCells record. Writes go through GraphicHighlightFileStorage.AddOrUpdate, which
 * creates the sheet level on first use. Lookups return null rather than throwing when a file or
 * sheet is missing.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace AddinInterfaces.Models
{
    /// <summary>
    /// One sheet's highlight record; its Sheet value is also its key in
    /// GraphicHighlightSheetStorage.
    /// </summary>
    public class GraphicHighlightCells
    {
        public string File { get; set; }
        public string Sheet { get; set; }
        public HashSet<string> Addresses { get; set; }
    }

    /// <summary>
    /// Holds the highlight cells data per sheet
    /// </summary>
    public class GraphicHighlightSheetStorage : Dictionary<string, GraphicHighlightCells>
    {
        public GraphicHighlightCells GetForSheet(string sheet)
        {
            if (!ContainsKey(sheet))
            {
                return null;
            }

            return this[sheet];
        }

        public void AddOrUpdate(GraphicHighlightCells data)
        {
            // Replaces any earlier record for the same sheet instead of merging the address sets;
            // keys use the default case-sensitive string comparison.
            this[data.Sheet] = data;
        }

        public void RemoveForSheet(string sheet)
        {
            if (ContainsKey(sheet))
            {
                Remove(sheet);
            }
        }
    }

    /// <summary>
    /// Holds the highlight cells data per file name
    /// </summary>
    public class GraphicHighlightFileStorage : Dictionary<string, GraphicHighlightSheetStorage>
    {
        public void AddOrUpdate(string file, string sheet, HashSet<string> addresses)
        {
            GraphicHighlightSheetStorage fileHighlights = null;
            if (!ContainsKey(file))
            {
                fileHighlights = new GraphicHighlightSheetStorage();
                Add(file, fileHighlights);
            }

            // This lookup returns the storage that was just added or the one already there, so
            // both cases share the rest; the addresses set is stored as passed, not copied.
            fileHighlights = GetForFile(file);
            var data = new GraphicHighlightCells()
            {
                Addresses = addresses,
                File = file,
                Sheet = sheet
            };
            fileHighlights.AddOrUpdate(data);
        }

        public GraphicHighlightSheetStorage GetForFile(string file)
        {
            if (!ContainsKey(file))
            {
                return null;
            }

            return this[file];
        }

        public GraphicHighlightCells Get(string file, string sheet)
        {
            if (!ContainsKey(file))
            {
                return null;
            }

            return this[file].GetForSheet(sheet);
        }
    }
}
