using System;
using System.IO;
using System.Linq;

namespace SyncInterfaces.Models {
    /// <summary>
    /// A synced folder's settings, kept in the folder's own config file (IniFileName): the server
    /// folder id and whether every spreadsheet in it syncs by itself.
    /// </summary>
    public class SyncFileConfig {
        public const string IniFileName = "dr.ini";

        public string FolderID { get; set; }
        public bool AutoSync { get; set; }

        /// <summary>
        /// The folder's config, or null when the folder has none.
        /// </summary>
        public static SyncFileConfig GetConfig(string dir) {
            var ini = Path.Combine(dir, IniFileName);
            if (!File.Exists(ini))
                return null;
            var values = File.ReadAllLines(ini).Select(l => l.Split(new[] {'='}, 2)).Where(p => p.Length == 2)
                .ToDictionary(p => p[0].Trim(), p => p[1].Trim());
            values.TryGetValue("FolderID", out var folderId);
            values.TryGetValue("AutoSync", out var autoSync);
            return new SyncFileConfig {FolderID = folderId, AutoSync = autoSync == "true"};
        }

        /// <summary>
        /// The folder's config; a folder without one under a synced folder gets a copy of the
        /// nearest one above it. Null when there is none, or when it can't be read or written.
        /// </summary>
        public static SyncFileConfig TryInitConfigFile(string dir) {
            try {
                var config = GetConfig(dir);
                if (config != null)
                    return config;
                for (var parent = Path.GetDirectoryName(dir); parent != null; parent = Path.GetDirectoryName(parent)) {
                    var parentConfig = GetConfig(parent);
                    if (parentConfig != null)
                        return WriteIniFromSyncLocation(dir, parentConfig.AutoSync, parentConfig.FolderID);
                }
                return null;
            } catch (IOException) {
                return null;
            } catch (UnauthorizedAccessException) {
                return null;
            }
        }

        public static SyncFileConfig WriteIniFromSyncLocation(string dir, bool autoSync, string folderId) {
            File.WriteAllLines(Path.Combine(dir, IniFileName),
                new[] {"FolderID=" + folderId, "AutoSync=" + (autoSync ? "true" : "false")});
            return GetConfig(dir);
        }
    }
}
