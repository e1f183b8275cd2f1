using System.IO;
using DotNetUtils;

namespace Talvezo.DotNet.WinUtils.IO
{
    public static class WinDirectoryUtils
    {
        /// <summary>The newest file of the directory that matches the wildcard, or null when none does.</summary>
        public static FileInfo GetLastModifiedFileExcept(string dir, string wildCard) => DirectoryUtils.GetLastModifiedFileExcept(dir, wildCard, null);
    }
}
