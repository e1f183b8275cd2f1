using System;
using System.Collections.Generic;
using System.Linq;

namespace AddinInterfaces.Models.Metrics
{
    /// <summary>
    /// Per file, the cells whose DR.METRIC call named no metric widget yet (an undefined name, #NAME?),
    /// so a later refresh can recalculate them once the name exists. A file is searched for such
    /// cells once (seeded); after that the set is kept up to date by the calls themselves.
    /// </summary>
    public class WidgetlessMetricCells
    {
        private readonly object _gate = new object();
        private readonly Dictionary<string, HashSet<string>> _cellsByFile = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _seededFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public void Record(string fileName, string cell)
        {
            if (string.IsNullOrEmpty(fileName) || string.IsNullOrEmpty(cell))
                return;
            lock (_gate)
            {
                if (!_cellsByFile.TryGetValue(fileName, out var cells))
                    _cellsByFile[fileName] = cells = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                cells.Add(cell);
            }
        }

        public void Forget(string fileName, string cell)
        {
            if (string.IsNullOrEmpty(fileName) || string.IsNullOrEmpty(cell))
                return;
            lock (_gate)
            {
                if (_cellsByFile.TryGetValue(fileName, out var cells) && cells.Remove(cell) && cells.Count == 0)
                    _cellsByFile.Remove(fileName);
            }
        }

        /// <summary>The file's cells, as a copy the caller may enumerate while forgetting cells.</summary>
        public List<string> For(string fileName)
        {
            lock (_gate)
            {
                return fileName != null && _cellsByFile.TryGetValue(fileName, out var cells) ? cells.ToList() : new List<string>();
            }
        }

        public bool IsSeeded(string fileName)
        {
            lock (_gate)
                return fileName != null && _seededFiles.Contains(fileName);
        }

        public void MarkSeeded(string fileName)
        {
            if (fileName == null)
                return;
            lock (_gate)
                _seededFiles.Add(fileName);
        }

        /// <summary>Drops the file's cells and its seeded mark (file closed, or the feature off).</summary>
        public void Remove(string fileName)
        {
            if (fileName == null)
                return;
            lock (_gate)
            {
                _cellsByFile.Remove(fileName);
                _seededFiles.Remove(fileName);
            }
        }

        /// <summary>Carries the file's cells and seeded mark over to its new name (save as, rename).</summary>
        public void Move(string oldFileName, string newFileName)
        {
            if (oldFileName == null || newFileName == null || string.Equals(oldFileName, newFileName, StringComparison.OrdinalIgnoreCase))
                return;
            lock (_gate)
            {
                if (_cellsByFile.TryGetValue(oldFileName, out var cells))
                {
                    _cellsByFile.Remove(oldFileName);
                    _cellsByFile[newFileName] = cells;
                }
                if (_seededFiles.Remove(oldFileName))
                    _seededFiles.Add(newFileName);
            }
        }
    }
}
