using System;
using System.IO;
using System.Security.Cryptography;
using SyncInterfaces.Interfaces;

namespace LormeVio
{
    /// <summary>
    /// Hands a syncer the physical workbook: a copy in the cache folder (so Excel may keep the
    /// file open) and the copy's hash.
    /// </summary>
    public class ExcelInfo
    {
        public IAppContext AppContext { get; set; }

        /// <summary>
        /// When set, a hash that can't be computed is null instead of an error.
        /// </summary>
        public bool AllowMissingHash { get; set; }

        public string CopyToCache(string filePath)
        {
            var copy = Path.Combine(Directory.CreateDirectory(AppContext.CacheDir).FullName, Guid.NewGuid().ToString("N") + Path.GetExtension(filePath));
            File.Copy(filePath, copy, true);
            return copy;
        }

        public string GetHash(string filePath)
        {
            try
            {
                using (var md5 = MD5.Create())
                using (var stream = File.OpenRead(filePath))
                    return BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
            }
            catch (IOException) when (AllowMissingHash)
            {
                return null;
            }
        }
    }
}
