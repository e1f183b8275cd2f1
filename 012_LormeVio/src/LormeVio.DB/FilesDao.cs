using System;
using System.Collections.Generic;
using System.IO;
using DotNetUtils;
using SyncInterfaces.Interfaces;

namespace LormeVio.DB
{
    /// <summary>
    /// The service's record of synced files, one row per path (case-insensitive), kept as JSON in
    /// one file.
    /// </summary>
    public class FilesDao : IFilesDao
    {
        private readonly string _dbFile;
        private readonly Dictionary<string, string> _rows;

        public FilesDao(string dbFile)
        {
            _dbFile = dbFile;
            _rows = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (File.Exists(dbFile))
            {
                foreach (var row in Utils.DeserializeJSON<Dictionary<string, string>>(File.ReadAllText(dbFile)))
                    _rows[row.Key] = row.Value;
            }
        }

        public void Delete(string filePath)
        {
            lock (_rows)
            {
                if (_rows.Remove(filePath))
                    File.WriteAllText(_dbFile, Utils.SerializeJSON(_rows));
            }
        }
    }
}
