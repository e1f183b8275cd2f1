using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using DotNetUtils;

namespace Talvezo.DotNet.Utils.IO
{
    public static class FilesUtils
    {
        /// <summary>The file's length in bytes, 0 when it does not exist.</summary>
        public static long GetFileSize(string path) => File.Exists(path) ? new FileInfo(path).Length : 0;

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
        /// <summary>Deletes the files directly in the folder (the folder itself stays).</summary>
        public static void DeleteFilesFromDir(this string dir)
        {
            if (Directory.Exists(dir))
                DeleteFiles(Directory.GetFiles(dir));
        }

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
        public static bool SafeDeleteFile(this string path, int attempts = 1)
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
    

        public static string GetFileNameWithoutExt(this string path)
        {
            return Path.GetFileNameWithoutExtension(path);
        }

        /// <summary>
        /// The path with the text put before the extension: "c:\a\b.xlsx" + "_1" gives "c:\a\b_1.xlsx".
        /// </summary>
        public static string AppendToFileName(this string path, string text)
        {
            return Path.Combine(Path.GetDirectoryName(path) ?? "", Path.GetFileNameWithoutExtension(path) + text + Path.GetExtension(path));
        }

        /// <summary>
        /// Copies over an existing target; false (logged) when the copy fails.
        /// </summary>
        public static bool CopyFile(string source, string target)
        {
            try
            {
                File.Copy(source, target, true);
                return true;
            }
            catch (Exception ex)
            {
                LogHelper.Warn($"CopyFile {source} -> {target} failed: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Moves the file to the target, replacing a file already there.
        /// </summary>
        public static void MoveOverwrite(string source, string target)
        {
            if (File.Exists(target))
                File.Delete(target);
            File.Move(source, target);
        }

        /// <summary>
        /// True when the file exists and another process holds it open (it can't be opened exclusively).
        /// </summary>
        public static bool IsOpened(string path)
        {
            if (!File.Exists(path))
                return false;
            try
            {
                using (new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                    return false;
            }
            catch (IOException)
            {
                return true;
            }
            catch (UnauthorizedAccessException)
            {
                return true;
            }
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

        public static bool IsLocalFile(string path) => StringMatchExtensions.IsLocalFile(path);

        /// <summary>
        /// The path with its drive letter in upper case ("c:\\a" gives "C:\\a"); other paths unchanged.
        /// </summary>
        public static string NormalizeDriveLetter(string path)
        {
            if (path != null && path.Length >= 2 && path[1] == ':' && char.IsLetter(path[0]))
                return char.ToUpperInvariant(path[0]) + path.Substring(1);
            return path;
        }
}
}
