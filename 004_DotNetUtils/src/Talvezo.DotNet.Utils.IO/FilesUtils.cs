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
    
        /// <summary>
        /// The file's text, or "" when it is missing or can't be read.
        /// </summary>
        public static string GetAllFileText(string path)
        {
            try { return File.Exists(path) ? File.ReadAllText(path) : ""; }
            catch (Exception e) { e.LogExceptionWarn("GetAllFileText " + path); return ""; }
        }

        /// <summary>
        /// Writes (or appends) the text, creating the folder; false when it can't be written.
        /// </summary>
        public static bool SaveAllTextToFile(string path, string text, bool append)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
                if (append) File.AppendAllText(path, text); else File.WriteAllText(path, text);
                return true;
            }
            catch (Exception e) { e.LogExceptionWarn("SaveAllTextToFile " + path); return false; }
        }

        /// <summary>
        /// Writes the text in pieces of chunkSize characters, so a large text is never copied whole.
        /// </summary>
        public static void WriteStringToFileInChunks(string path, string text, int chunkSize)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            using (var writer = new StreamWriter(path, false))
                for (var i = 0; i < text.Length; i += chunkSize)
                    writer.Write(text.Substring(i, Math.Min(chunkSize, text.Length - i)));
        }
}
}
