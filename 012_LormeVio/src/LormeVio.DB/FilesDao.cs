/*
 * Keeps the synced-file records in memory, keyed by path without regard to case, and loads them
 * from a JSON file if it exists at construction. Every change runs under the dictionary's lock and
 * then rewrites the whole file with all rows, so the file matches memory after each call; reads
 * take the same lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DotNetUtils;
using SyncInterfaces.Interfaces;

namespace LormeVio.DB
{
    /// <summary>
    /// The service's record of synced files, one row per path (case-insensitive), kept as JSON in
    /// one file and written after each change.
    /// </summary>
    public class FilesDao : IFilesDao
    {
        private readonly string _dbFile;
        private readonly Dictionary<string, DBFile> _rows;

        public FilesDao(string dbFile)
        {
            _dbFile = dbFile;
            _rows = new Dictionary<string, DBFile>(StringComparer.OrdinalIgnoreCase);
            if (File.Exists(dbFile))
            {
                // A later row with the same path, in any case, replaces an earlier one.
                foreach (var row in Utils.DeserializeJSON<List<DBFile>>(File.ReadAllText(dbFile)))
                    _rows[row.FilePath] = row;
            }
        }

        public DBFile Get(string filePath)
        {
            lock (_rows)
                return _rows.TryGetValue(filePath, out var row) ? row : null;
        }

        public void AddOrUpdate(DBFile file)
        {
            Change(() => _rows[file.FilePath] = file);
        }

        public void Delete(string filePath)
        {
            Change(() => _rows.Remove(filePath));
        }

        public void DeleteByLocationAndFile(string filePath, string folderId)
        {
            Change(() => {
                // Removes only when the stored row has that folder id; the file is rewritten
                // either way.
                if (_rows.TryGetValue(filePath, out var row) && row.FolderId == folderId)
                    _rows.Remove(filePath);
            });
        }

        public void DeleteByDirectory(string dir)
        {
            // Trims trailing separators and adds one, so "C:\a" matches "C:\a\x.xlsx" but not
            // "C:\ab\x.xlsx".
            var prefix = dir.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            Change(() => {
                foreach (var key in _rows.Keys.Where(k => k.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).ToList())
                    _rows.Remove(key);
            });
        }

        private void Change(Action change)
        {
            lock (_rows)
            {
                change();
                File.WriteAllText(_dbFile, Utils.SerializeJSON(_rows.Values.ToList()));
            }
        }
    }
}
