/*
 * Builds a zip archive from a list of files and unpacks an archive into a folder. ZipFiles opens
 * or creates the archive in update mode and adds each file under the name from
 * FilesUtils.GetFileNameOnly. When reading a file fails with an access or I/O error, it copies the
 * file to a timestamped temporary path and adds the copy under the original name. Those copies are
 * deleted after the archive is closed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using Talvezo.DotNet.Utils.IO;
using System.Linq;

namespace DotNetUtils
{
    public static class CompressUtils
    {
        public static void ZipFiles(string[] files, string archiveName)
        {
            var filesToCopy = new List<string>();
            using (var archive = ZipFile.Open(archiveName, ZipArchiveMode.Update))
            {
                foreach (var file in files)
                {
                    var gotException = false;
                    try
                    {
                        archive.CreateEntryFromFile(file, FilesUtils.GetFileNameOnly(file));
                    }
                    catch (UnauthorizedAccessException e)
                    {
                        gotException = true;
                        e.LogExceptionWarn("Error zipping " + file);
                    }
                    catch (IOException e)
                    {
                        e.LogExceptionWarn("Error zipping " + file);
                        gotException = true;
                    }
                    catch (Exception e)
                    {
                        e.LogExceptionWarn("Generic error while zipping " + file);
                    }

                    if (gotException == false) continue;
                    try
                    {
                        var tmp = file + "." + DateTime.UtcNow.UnixTimestampLong();
                        LogHelper.Info("Copying log file from " + file + " to " + tmp);
                        File.Copy(file, tmp, true);
                        filesToCopy.Add(tmp);
                        archive.CreateEntryFromFile(tmp, FilesUtils.GetFileNameOnly(file));
                    }
                    catch (Exception e)
                    {
                        e.LogExceptionWarn("Error while copying temp log " + file);
                    }
                }
            }

            // Runs after the using block, once the archive has been written and its handles
            // released.
            try
            {
                if (filesToCopy.Count > 0)
                {
                    LogHelper.Info($"Deleting {filesToCopy.Count} temp log files");
                    FilesUtils.DeleteFiles(filesToCopy);
                }
            }
            catch (Exception e)
            {
                e.LogExceptionError($"Error deleting temp log files count={filesToCopy.Count}");
            }
        }

        public static void Extract(string archiveName, string extractToDir)
        {
            using (var archive = ZipFile.Open(archiveName, ZipArchiveMode.Read))
            {
                // The target folder is created first; ExtractToDirectory itself fails if an
                // extracted file already exists there.
                Directory.CreateDirectory(extractToDir);
                archive.ExtractToDirectory(extractToDir);
            }
        }
    }
}
