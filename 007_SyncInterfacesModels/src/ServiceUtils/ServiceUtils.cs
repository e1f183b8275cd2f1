using DotNetUtils;
using SyncInterfaces.Interfaces;
using System;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;

namespace ServiceUtils
{
    /// <summary>
    /// Packs the add-in's log folder into one zip for support.
    /// </summary>
    public static class ServiceUtils
    {
        /// <summary>
        /// Zips the files of the log folder (those held open are read shared) into a new file in
        /// the temp folder and returns its path.
        /// </summary>
        public static Task<string> ZipFilesAndReturnFile(IAppContext appContext)
        {
            return Task.Run(() =>
            {
                var logDir = appContext?.LogPath;
                var zipPath = Path.Combine(Path.GetTempPath(), $"logs_{DateTime.UtcNow:yyyy-MM-dd_HH-mm-ss}.zip");
                using (var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
                {
                    if (!string.IsNullOrEmpty(logDir) && Directory.Exists(logDir))
                    {
                        foreach (var file in Directory.GetFiles(logDir))
                        {
                            try
                            {
                                using (var src = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                                using (var dst = zip.CreateEntry(Path.GetFileName(file)).Open())
                                {
                                    src.CopyTo(dst);
                                }
                            }
                            catch (IOException ex)
                            {
                                LogHelper.Warn($"ZipFilesAndReturnFile: {file} left out ({ex.Message})");
                            }
                        }
                    }
                }
                return zipPath;
            });
        }
    }
}
