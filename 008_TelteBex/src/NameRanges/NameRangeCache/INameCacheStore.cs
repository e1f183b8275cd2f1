using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using static System.Windows.Forms.Control;
using OfficeCore = Microsoft.Office.Core;

namespace TelteBex.NameRanges.NameRangeCache
{
    /// <summary>
    /// Per-workbook cache of Name objects keyed by NameKey, so lookups avoid rescanning the
    /// workbook's names.
    /// </summary>
    public interface INameCacheStore
    {
        // Retrieve existing cache or build it if missing (scans workbook for ALL names)
        Dictionary<NameKey, Name> GetOrBuild(Workbook workbook);

        // Clear workbook cache
        void Clear(Workbook workbook);

        // Build the cache and remove all #REF names if found
        bool BuildCacheAndRemoveRefNames(Workbook workbook);
        /// <summary>
        /// The scan and delete callbacks report progress as two ints, and the token lets a long
        /// scan on a large workbook stop early.
        /// </summary>
        bool BuildCacheAndRemoveRefNames(Workbook workbook, CancellationToken cancellationToken, Action<int, int> onScanProgress, Action<int, int> onDeleteProgress);

        // Insert/update one name
        void Upsert(Workbook workbook, Name name);

        // Remove cached entries matching the Name or by key
        void RemoveByName(Workbook workbook, Name name);
        /// <summary>
        /// Removing by key works even when the Name object is no longer usable.
        /// </summary>
        void RemoveByKey(Workbook workbook, NameKey key);

        // Load all known Names (workbook and sheets)
        IEnumerable<Name> GetAll(Workbook workbook);

        // Load all known Names (sheet scope)
        IEnumerable<Name> GetWorksheetNames(Workbook workbook, Worksheet worksheet);

        // Load all Name texts from cache. Serialized with cache mutations.
        IEnumerable<string> GetAllNameTexts(Workbook workbook);

        // Load all worksheet-scoped Name texts from cache. Serialized with cache mutations.
        IEnumerable<string> GetWorksheetNameTexts(Workbook workbook);

        // Load worksheet-scoped Name texts for a specific worksheet. Serialized with cache mutations.
        IEnumerable<string> GetWorksheetNameTexts(Workbook workbook, Worksheet worksheet);

        // Quick existence checks on name texts
        bool Any(Workbook workbook, Func<string, bool> predicate);

        // Filter by predicate on name text
        IEnumerable<Name> Where(Workbook workbook, Func<string, bool> predicate);

        // Filter names by a regex applied to the definition (RefersTo).
        // Intended for hot paths (e.g., Cells_Change) where the caller wants to
        // skip unrelated names quickly using a cheap precomputed regex.
        IEnumerable<Name> WhereRegex(Workbook workbook, Regex regex);

        // Build a map from normalized range address -> full name keys using cache
        // Returns: fullAddress -> HashSet<name key> (sheet-qualified)
        Dictionary<string, HashSet<string>> BuildRangeToNamesMap(Workbook workbook);

        // Get names (full name keys) that directly reference the given normalized full address
        HashSet<string> GetNamesForFullAddress(Workbook workbook, string fullAddress);
    }
}
