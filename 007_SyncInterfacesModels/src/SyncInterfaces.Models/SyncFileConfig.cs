using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SyncInterfaces.Models
{
    /// <summary>
    /// The sync settings of one folder, kept in a small ini file inside it (key=value lines):
    /// whether files there sync by themselves and the server folder they sync to.
    /// </summary>
    public class SyncFileConfig
    {
        public static string IniFileName { get; set; } = "sync.ini";

        public bool AutoSync { get; set; }

        public string FolderID { get; set; }

        public static string IniPath(string dir) => Path.Combine(dir ?? "", IniFileName);

        /// <summary>
        /// Reads the folder's config; null when the folder has none.
        /// </summary>
        public static SyncFileConfig GetConfig(string dir)
        {
            var path = IniPath(dir);
            if (!File.Exists(path))
            {
                return null;
            }

            var values = File.ReadAllLines(path)
                .Select(l => l.Split(new[] { '=' }, 2))
                .Where(p => p.Length == 2)
                .GroupBy(p => p[0].Trim(), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.Last()[1].Trim(), StringComparer.OrdinalIgnoreCase);

            return new SyncFileConfig
            {
                AutoSync = values.TryGetValue("AutoSync", out var autoSync) && bool.TryParse(autoSync, out var b) && b,
                FolderID = values.TryGetValue("FolderID", out var folderId) && folderId.Length > 0 ? folderId : null
            };
        }

        /// <summary>
        /// Like GetConfig, but a missing folder or an unreadable file gives null instead of throwing.
        /// </summary>
        public static SyncFileConfig TryInitConfigFile(string dir)
        {
            try
            {
                return string.IsNullOrEmpty(dir) || !Directory.Exists(dir) ? null : GetConfig(dir);
            }
            catch (IOException)
            {
                return null;
            }
            catch (UnauthorizedAccessException)
            {
                return null;
            }
        }

        /// <summary>
        /// Writes the folder's config and returns it.
        /// </summary>
        public static SyncFileConfig WriteIniFromSyncLocation(string dir, bool autoSync, string folderId)
        {
            var config = new SyncFileConfig { AutoSync = autoSync, FolderID = folderId };
            File.WriteAllLines(IniPath(dir), new List<string>
            {
                $"AutoSync={config.AutoSync}",
                $"FolderID={config.FolderID}"
            });
            return config;
        }
    }
}
