using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using DotNetUtils;

namespace Talvezo.DotNet.Utils.IO
{
    public static class FilesUtils
    {
        public static string GetFileNameOnly(string path)
        {
            return Path.GetFileName(path);
        }

        /// <summary>
        /// The extension with its dot, in lower case: "a.XLSX" gives ".xlsx".
        /// </summary>
        public static string GetExtension(string path)
        {
            return Path.GetExtension(path)?.ToLowerInvariant();
        }

        /// <summary>
        /// Office lock and temp copies start with "~$".
        /// </summary>
        public static bool IsTempFile(string path)
        {
            return GetFileNameOnly(path)?.StartsWith("~$") == true;
        }

        /// <summary>
        /// Missing files are skipped.
        /// </summary>
        public static void DeleteFiles(IEnumerable<string> files)
        {
            foreach (var file in files)
            {
                if (File.Exists(file))
                    File.Delete(file);
            }
        }

        /// <summary>
        /// Never throws; a file still locked is tried again after a second, up to attempts times.
        /// </summary>
        public static bool SafeDeleteFile(string path, int attempts = 1)
        {
            for (var i = 1; i <= attempts; i++)
            {
                try
                {
                    if (File.Exists(path))
                        File.Delete(path);
                    return true;
                }
                catch (Exception e)
                {
                    e.LogExceptionWarn("SafeDeleteFile " + path);
                    if (i < attempts)
                        Thread.Sleep(DateUtils.Seconds1);
                }
            }
            return false;
        }
    }
}
