using AddinInterfaces.Interfaces;
using DotNetUtils;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TelteBex
{
    /// <summary>
    /// This class is responsible to manage the cache of the settings, let it be Import from file or refresh, of the relevant settings of the DR plugin
    /// This is done in order that for the duration of the user clicking Import from File or Refresh, the settings will remain the same, for one time
    /// .Net <see cref="Dictionary{TKey,TValue}"/>
    /// </summary>
    public class ExcelCachedSettingsManager : ICachedSettingsManager
    {
        #region Members

        /// <summary>
        /// Keyed by file name; entries are created lazily on the first set and live for the
        /// session.
        /// </summary>
        private readonly Dictionary<string, Cached> _cache = new Dictionary<string, Cached>();

        #endregion

        #region Methods

        public void OnFileNameChanged(string oldFile, string newFile)
        {
            // Matches the old name either as given or without its extension, since entries may
            // have been stored under either form.
            var keyExists = _cache.Keys.FirstOrDefault(f => f == oldFile || f == Path.GetFileNameWithoutExtension(oldFile));
            if (keyExists != null)
            {
                var cached = _cache[keyExists];
                _cache.Remove(keyExists);

                // The settings move to the new name as given, overwriting any entry already stored
                // under it.
                _cache[newFile] = cached;
            }
        }

        /// <summary>
        /// Null means no setting has been stored for this file, as distinct from an explicit false.
        /// </summary>
        public bool? IsUsingCachedValuesForDrFunctions(string fileName)
        {
            if (!_cache.ContainsKey(fileName))
                return null;
            return _cache[fileName].IsUsingCachedValuesForDrFunctions;
        }

        public void SetIsUsingCachedValuesForDrFunctions(string fileName, bool mode)
        {
            InitBeforeSet(fileName);
            LogHelper.Debug($"{nameof(ExcelCachedSettingsManager)} - setting {nameof(Cached.IsUsingCachedValuesForDrFunctions)} to {mode}");
            _cache[fileName].IsUsingCachedValuesForDrFunctions = mode;
        }

        public string GetSheetNameForCalculateValue(string fileName)
        {
            if (!_cache.ContainsKey(fileName))
            {
                return null;
            }
            return _cache[fileName].SheetNameForCalculateValue;
        }

        public void SetSheetNameForCalculateValue(string fileName, string sheetName)
        {
            InitBeforeSet(fileName);
            LogHelper.Info($"{nameof(ExcelCachedSettingsManager)} - setting SheetNameToRefresh to {sheetName}");
            _cache[fileName].SheetNameForCalculateValue = sheetName;
        }

        /// <summary>
        /// Creates an empty entry on first write, so setters never fail on an unknown file.
        /// </summary>
        private void InitBeforeSet(string fileName)
        {
            if (!_cache.ContainsKey(fileName))
            {
                _cache[fileName] = new Cached();
            }
        }

        #endregion
    }

    #region Cached

    /// <summary>
    /// <inheritdoc cref="ExcelCachedSettingsManager"/>
    /// </summary>
    internal class Cached
    {
        #region Members

        internal bool IsUsingCachedValuesForDrFunctions { get; set; }
        internal string SheetNameForCalculateValue { get; set; }

        #endregion
    }

    #endregion
}
