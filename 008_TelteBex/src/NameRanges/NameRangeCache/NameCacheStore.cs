using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using DotNetUtils;
using ExcelExtensions;
using Microsoft.Office.Interop.Excel;
using Microsoft.Extensions.Logging;

namespace TelteBex.NameRanges.NameRangeCache
{
    /// <summary>
    /// Provides operations to manage and retrieve names related to a given Excel workbook.
    /// Includes capabilities to filter, search, and analyze name ranges in the workbook.
    /// </summary>
    public class NameCacheStore : INameCacheStore
    {

        private Dictionary<Workbook, Dictionary<NameKey, Name>> _nameCache;
        private const int ProgressInterval = 50;

        private static readonly string[] RelevantNamePrefixes = { "dr", "widget", "AI_", "fm_" };

        public NameCacheStore()
        {
            _nameCache = new Dictionary<Workbook, Dictionary<NameKey, Name>>();
        }

        /// <summary>
        /// Gets the cached names of the workbook, keyed by name, scope and sheet.
        /// </summary>
        /// <remarks>
        /// Builds the cache on the first access. Only names whose core name starts
        /// with one of the <see cref="RelevantNamePrefixes"/> are cached.
        /// </remarks>
        public Dictionary<NameKey, Name> GetOrBuild(Workbook workbook)
        {
            EnsureCacheIsBuilt(workbook);
            return _nameCache[workbook];
        }

        /// <summary>
        /// Clears the name cache associated with the specified workbook.
        /// </summary>
        public void Clear(Workbook workbook)
        {
            if (workbook == null) return;
            if (_nameCache == null) return;
            _nameCache.Remove(workbook);
        }

        /// <summary>
        /// Upserts a name into the cache associated with the specified workbook.
        /// </summary>
        /// <param name="workbook">The workbook to update.</param>
        /// <param name="name">The name to insert or update in the cache.</param>
        public void Upsert(Workbook workbook, Name name)
        {
            if (workbook == null) throw new ArgumentNullException(nameof(workbook));
            if (name == null) throw new ArgumentNullException(nameof(name));
            // Irrelevant names are rejected before the cache is built, so calling Upsert with such
            // a name never triggers a build.
            if (!IsRelevant(name.Name))
                return;

            EnsureCacheIsBuilt(workbook);

            var dict = _nameCache[workbook];
            var key = CreateKeyForName(name);
            // The indexer overwrites an entry with the same key. Keys compare without regard to
            // case, so "drA" replaces "DRA" in the same scope.
            dict[key] = name;     // add or replace
        }

        /// <summary>
        /// Removes a cached name by its Excel Name object reference.
        /// Builds the key internally; falls back to reference scan if key creation fails.
        /// </summary>
        /// <param name="workbook">The owning workbook.</param>
        /// <param name="name">The Excel Name object to remove.</param>
        public void RemoveByName(Workbook workbook, Name name)
        {
            if (workbook == null || name == null) return;
            if (_nameCache == null) return;
            if (!_nameCache.TryGetValue(workbook, out var dict) || dict == null) return;

            NameKey key;
            try
            {
                // Building the key touches Parent and Name on the COM object, which can throw once
                // the name no longer exists in the workbook.
                key = CreateKeyForName(name);
            }
            catch
            {
                // The object may already be deleted; reference scan as last-resort
                RemoveByReference(dict, name);
                return;
            }

            // A key miss can happen when the name was renamed or moved after it was cached. The
            // reference scan then finds the entry by the COM object identity it was stored with.
            if (!dict.Remove(key))
                RemoveByReference(dict, name);
        }

        /// <summary>
        /// Removes the first cached entry that holds the given Name object reference.
        /// </summary>
        private static void RemoveByReference(Dictionary<NameKey, Name> dict, Name name)
        {
            NameKey foundKey = default(NameKey);
            bool found = false;

            // The matching key is only recorded here and removed after the loop, because removing
            // from a Dictionary while enumerating it throws.
            foreach (var kv in dict)
            {
                if (ReferenceEquals(kv.Value, name))
                {
                    foundKey = kv.Key;
                    found = true;
                    break;
                }
            }

            if (found)
                dict.Remove(foundKey);
        }

        /// <summary>
        /// Removes a cached name by its key (name + scope + sheet).
        /// </summary>
        /// <param name="workbook">The workbook to update.</param>
        /// <param name="key">The key of the name to remove.</param>
        public void RemoveByKey(Workbook workbook, NameKey key)
        {
            if (workbook == null) return;
            if (_nameCache == null) return;

            if (_nameCache.TryGetValue(workbook, out var dict) && dict != null)
                dict.Remove(key); // No error if it doesn't exist
        }

        /// <summary>
        /// Gets all names (cached) for the specified workbook.
        /// </summary>
        /// <remarks>
        /// Builds the cache on the first access. This returns the cached Name COM objects.
        /// </remarks>
        public IEnumerable<Name> GetAll(Workbook workbook)
        {
            EnsureCacheIsBuilt(workbook);

            if (_nameCache.TryGetValue(workbook, out var dict))
            {
                if (dict == null) yield break;
                foreach (var name in dict.Values)
                    yield return name;
            }
        }

        /// <summary>
        /// Gets all names (cached) for the specified worksheet within the given workbook.
        /// </summary>
        public IEnumerable<Name> GetWorksheetNames(Workbook workbook, Worksheet worksheet)
        {
            if (workbook == null) throw new ArgumentNullException(nameof(workbook));
            if (worksheet == null) throw new ArgumentNullException(nameof(worksheet));

            EnsureCacheIsBuilt(workbook);

            if (_nameCache.TryGetValue(workbook, out var dict))
            {
                if (dict == null) yield break;

                // The sheet name is trimmed in the same way as WorksheetName in the key, so that
                // the two sides compare equal.
                string sheetKey = this.Normalize(worksheet.Name);

                foreach (var kv in dict)
                {
                    var key = kv.Key;
                    if (key.Scope == NameScope.Worksheet &&
                        string.Equals(key.WorksheetName, sheetKey, StringComparison.OrdinalIgnoreCase))
                    {
                        yield return kv.Value;
                    }
                }
            }
        }

        /// <summary>
        /// Gets all expanded names as plain strings from the cache.
        /// </summary>
        public IEnumerable<string> GetAllNameTexts(Workbook workbook)
        {
            foreach (var name in GetAll(workbook))
            {
                string expanded = null;
                // Reading Name can throw for a deleted COM object. Such entries yield null and are
                // skipped, not rethrown.
                try { expanded = name?.Name; } catch { }

                if (expanded.IsNullOrWhiteSpace())
                    continue;

                yield return expanded;
            }
        }

        /// <summary>
        /// Gets all worksheet-scoped names (cached) for the specified workbook as plain strings.
        /// </summary>
        public IEnumerable<string> GetWorksheetNameTexts(Workbook workbook)
        {
            if (workbook == null) throw new ArgumentNullException(nameof(workbook));

            EnsureCacheIsBuilt(workbook);

            if (_nameCache.TryGetValue(workbook, out var dict))
            {
                if (dict == null) yield break;

                foreach (var kv in dict)
                {
                    var key = kv.Key;

                    if (key.Scope == NameScope.Worksheet)
                    {
                        string expanded = null;
                        try { expanded = kv.Value?.Name; } catch { }
                        if (!expanded.IsNullOrWhiteSpace())
                            yield return expanded;
                    }
                }
            }
        }

        /// <summary>
        /// Gets all names (cached) for the specified worksheet within the given workbook.
        /// </summary>
        public IEnumerable<string> GetWorksheetNameTexts(Workbook workbook, Worksheet worksheet)
        {
            foreach (var name in GetWorksheetNames(workbook, worksheet))
            {
                string expanded = null;
                try { expanded = name?.Name; } catch { }

                if (expanded.IsNullOrWhiteSpace())
                    continue;

                yield return expanded;
            }
        }

        /// <summary>
        /// Checks whether any name (text or core) in the workbook matches the given predicate.
        /// </summary>
        public bool Any(Workbook workbook, Func<string, bool> predicate)
        {
            if (predicate == null) throw new ArgumentNullException(nameof(predicate));

            foreach (var name in GetAll(workbook))
            {
                string fullName = null;
                try { fullName = name?.Name; } catch { /* no-op */ }

                string coreName = GetCoreName(fullName);

                // The predicate sees both the full text and the core text. For "Sheet1!drTotal", a
                // predicate matching "drTotal" matches as well.
                if (fullName != null && (predicate(fullName) || predicate(coreName)))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Gets all names (cached) for the specified workbook that match the predicate.
        /// </summary>
        public IEnumerable<Name> Where(Workbook workbook, Func<string, bool> predicate)
        {
            if (predicate == null) throw new ArgumentNullException(nameof(predicate));

            foreach (var name in GetAll(workbook))
            {
                string fullName = null;
                try { fullName = name?.Name; } catch { /* no-op */ }

                string coreName = GetCoreName(fullName);

                if (fullName != null && (predicate(fullName) || predicate(coreName)))
                    yield return name;
            }
        }

        /// <summary>
        /// Gets all names (cached) that match a regex against either the full text
        /// or the core text.
        /// </summary>
        public IEnumerable<Name> WhereRegex(Workbook workbook, System.Text.RegularExpressions.Regex regex)
        {
            if (regex == null) throw new ArgumentNullException(nameof(regex));

            foreach (var name in GetAll(workbook))
            {
                string fullName = null;
                try { fullName = name?.Name; } catch { /* no-op */ }

                if (fullName == null) continue;

                // A name that matches on its full text is yielded once, and the core text is not
                // tested, so no name is returned twice.
                if (regex.IsMatch(fullName))
                {
                    yield return name;
                    continue;
                }

                string core = GetCoreName(fullName);
                if (!core.IsNullOrWhiteSpace() && regex.IsMatch(core))
                    yield return name;
            }
        }

        /// <summary>
        /// Builds a mapping from range full address (including sheet prefix) to all name strings 
        /// (both full text and core text) that reference that range.
        /// This is useful for matching names by their referenced ranges rather than by name string similarity.
        /// </summary>
        /// <param name="workbook">Workbook to scan.</param>
        /// <returns>Dictionary where keys are full addresses (e.g., "Sheet1!$B$2:$E$22") and values are HashSet of name strings that reference that range.</returns>
        public Dictionary<string, HashSet<string>> BuildRangeToNamesMap(Workbook workbook)
        {
            var rangeToNames = new Dictionary<string, HashSet<string>>();

            if (workbook == null) return rangeToNames;

            foreach (var name in GetAll(workbook))
            {
                try
                {
                    // Every failure in the chain, whether from the range, the address or the name
                    // text, skips only this name.
                    var range = name.SafeGetRange();
                    var fullAddress = range.TryGetFullAddress();
                    if (fullAddress.IsNullOrWhiteSpace()) continue;

                    if (!rangeToNames.TryGetValue(fullAddress, out var namesSet))
                    {
                        namesSet = new HashSet<string>();
                        // The set is registered before the name text is checked, so an address can
                        // map to an empty set when the name text is blank.
                        rangeToNames[fullAddress] = namesSet;
                    }

                    // Add full name text
                    string fullName = name.Name;
                    if (fullName.IsNullOrWhiteSpace()) continue;
                    namesSet.Add(fullName);

                    // Also add core name (without worksheet prefix)
                    string coreName = GetCoreName(fullName);
                    if (!coreName.IsNullOrWhiteSpace())
                        namesSet.Add(coreName);
                }
                catch
                {
                    // ignore bad names, keep going
                }
            }

            return rangeToNames;
        }

        /// <summary>
        /// Gets all name strings (both full text and core text) that reference a specific range full address.
        /// </summary>
        /// <param name="workbook">Workbook to scan.</param>
        /// <param name="fullAddress">Full address of the range (e.g., "Sheet1!$B$2:$E$22").</param>
        /// <returns>HashSet of name strings that reference this range. Empty if none found.</returns>
        public HashSet<string> GetNamesForFullAddress(Workbook workbook, string fullAddress)
        {
            var result = new HashSet<string>();

            if (workbook == null || fullAddress.IsNullOrWhiteSpace())
                return result;

            foreach (var name in GetAll(workbook))
            {
                try
                {
                    var range = name.SafeGetRange();
                    var rangeFullAddress = range.TryGetFullAddress();
                    if (rangeFullAddress.IsNullOrWhiteSpace()) continue;

                    // Match either the full address or its core (sheet-stripped) version
                    var rangeCore = GetCoreName(rangeFullAddress);
                    // The comparison is ordinal and case-sensitive, unlike the key comparisons
                    // elsewhere.
                    if (rangeFullAddress == fullAddress || rangeCore == fullAddress)
                    {
                        // Add full name text
                        string fullName = name.Name;
                        if (fullName.IsNullOrWhiteSpace()) continue;
                        result.Add(fullName);

                        // Also add core name (without worksheet prefix)
                        string coreName = GetCoreName(fullName);
                        if (!coreName.IsNullOrWhiteSpace())
                            result.Add(coreName);
                    }
                }
                catch
                {
                    // ignore bad names, keep going
                }
            }

            return result;
        }

        private void EnsureCacheIsBuilt(Workbook workbook)
        {
            if (workbook == null)
                throw new ArgumentNullException(nameof(workbook));

            if (_nameCache == null)
                _nameCache = new Dictionary<Workbook, Dictionary<NameKey, Name>>();

            // The presence of a key, not its contents, marks the cache as built. An empty
            // dictionary is never rebuilt until Clear removes it.
            if (!_nameCache.ContainsKey(workbook))
                BuildNameCacheForWorkbook(workbook);
        }

        /// <summary>
        /// Builds the name cache for the given workbook if not already cached.
        /// </summary>
        /// <remarks>
        /// This iterates over all names in the workbook and stores all names that
        /// are not empty and start with any of the <see cref="RelevantNamePrefixes"/>
        /// in a dictionary owned by the workbook.
        /// </remarks>
        private void BuildNameCacheForWorkbook(Workbook workbook)
        {
            // The entry is created before the loop, so a workbook whose names all fail still
            // counts as built and is not rescanned on later calls.
            _nameCache[workbook] = new Dictionary<NameKey, Name>();

            var namesCount = workbook.Names.Count;
            
            // Names are read by 1-based index, as the COM collection requires. Each failing item
            // is skipped on its own, so one bad name cannot stop the build.
            for (int i = 1; i <= namesCount; i++)
            {
                try
                {
                    var excelName = workbook.Names.Item(i);
                    if (excelName == null)
                        continue;

                    // Only cache names that matter
                    if (!IsRelevant(excelName.Name))
                        continue;

                    var key = this.CreateKeyForName(excelName);
                    // Workbook-local names are usually unique by name,
                    // but TryAdd semantics are good in case they are defined twice.
                    if (!_nameCache[workbook].ContainsKey(key))
                    {
                        _nameCache[workbook][key] = excelName;
                    }
                }
                catch
                {
                    // We skip individual bad names to avoid breaking the entire cache build.
                }
            }
        }

        public bool BuildCacheAndRemoveRefNames(Workbook workbook)
            => BuildCacheAndRemoveRefNames(workbook, CancellationToken.None, null, null);

        public bool BuildCacheAndRemoveRefNames(Workbook workbook, CancellationToken cancellationToken, Action<int, int> onScanProgress, Action<int, int> onDeleteProgress)
        {
            if (workbook == null)
                throw new ArgumentNullException(nameof(workbook));

            if (_nameCache == null)
                _nameCache = new Dictionary<Workbook, Dictionary<NameKey, Name>>();

            // Any existing cache for this workbook is replaced unconditionally, so this method
            // always rescans even when GetOrBuild already built the cache.
            _nameCache[workbook] = new Dictionary<NameKey, Name>();

            var refsToDelete     = new List<Name>(); // #REF! in RefersTo
            var constantsToDelete = new List<Name>(); // junk constant names the add-in can't use

            var sweepClock = Stopwatch.StartNew();
            var namesCount = workbook.Names.Count;

            try
            {
                // Sweep 1: single COM pass — collect #REF! names and cache relevant names.
                for (int i = 1; i <= namesCount; i++)
                {
                    try
                    {
                        var n = workbook.Names.Item(i);
                        if (n == null) continue;

                        // Reserved names are checked before RefersTo, so an Excel-managed name
                        // that points at #REF! is never deleted.
                        if (IsExcelReservedName(n.Name))
                            continue; // newer Excel internals (_xlfn.*, _xlws.*) — leave untouched

                        string refersTo = null;
                        try { refersTo = n.RefersTo; } catch { /* broken COM object */ }

                        // The #REF! test runs before the relevance test, so a relevant name with a
                        // broken reference is deleted instead of cached.
                        if (refersTo != null && refersTo.Contains("#REF!"))
                        {
                            refsToDelete.Add(n);
                        }
                        else if (IsRelevant(n.Name))
                        {
                            var key = this.CreateKeyForName(n);
                            if (!_nameCache[workbook].ContainsKey(key))
                                _nameCache[workbook][key] = n;
                        }
                        else if (IsDeletableConstant(refersTo))
                        {
                            // Irrelevant constant, not a range → junk the add-in never uses.
                            constantsToDelete.Add(n);
                        }
                    }
                    catch { /* broken name — skip */ }

                    // Progress and cancellation are checked every 50 names by loop index, counting
                    // skipped and failed names too. With 120 names, the callback fires at 50 and
                    // 100 only, never at the end.
                    if (i % ProgressInterval == 0)
                    {
                        onScanProgress?.Invoke(i, namesCount);
                        if (cancellationToken.IsCancellationRequested)
                        {
                            // Removing the partial entry makes the next GetOrBuild or
                            // EnsureCacheIsBuilt rebuild from scratch, rather than treat a
                            // half-scanned dictionary as complete.
                            _nameCache.Remove(workbook);
                            return false;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, "BuildCacheAndRemoveRefNames -> sweep 1 failed", null, true);
                _nameCache.Remove(workbook);
                return false;
            }

            // Cancellation that arrives after sweep 1 but before any deletion keeps the freshly
            // built cache, unlike cancellation inside the loop, which drops it.
            if (cancellationToken.IsCancellationRequested)
                return false;

            try
            {
                // Logging is wrapped so that a logging failure cannot turn a finished scan into a
                // failed run.
                LogHelper.Info($"BuildCacheAndRemoveRefNames: classify sweep {sweepClock.ElapsedMilliseconds} ms — {refsToDelete.Count} #REF + {constantsToDelete.Count} constant to delete, {_nameCache[workbook].Count} relevant kept");
            }
            catch { }

            // Sweep 2: delete broken names with calculation, screen updating and events
            // suppressed; the original application state is restored afterwards.
            var deleteClock = Stopwatch.StartNew();
            int toDeleteTotal = refsToDelete.Count + constantsToDelete.Count;
            Microsoft.Office.Interop.Excel.Application excelApp = null;
            var originalCalculation = XlCalculation.xlCalculationAutomatic;
            var originalScreenUpdating = true;
            var originalEnableEvents = true;
            // Single flag tracks both legs. It is only meaningful on a clean run; we set it
            // true exactly when both DeleteNames loops below ran to completion.
            bool deletesCompleted = false;

            try
            {
                try
                {
                    // The current settings are saved before being changed. If reading or writing
                    // fails, excelApp is set to null, so the finally block does not write back
                    // values that were never captured.
                    excelApp = workbook.Application;
                    if (excelApp != null)
                    {
                        originalCalculation = excelApp.Calculation;
                        originalScreenUpdating = excelApp.ScreenUpdating;
                        originalEnableEvents = excelApp.EnableEvents;

                        excelApp.Calculation = XlCalculation.xlCalculationManual;
                        excelApp.ScreenUpdating = false;
                        excelApp.EnableEvents = false;
                    }
                }
                catch (Exception ex)
                {
                    ExceptionUtils.LogExceptionWarn(ex, "BuildCacheAndRemoveRefNames -> suppress recalc failed; deletion will be slow", null, true);
                    excelApp = null; // nothing suppressed, nothing to restore
                }

                int deleted = DeleteNames(refsToDelete, "ref",
                    deletedSoFar: 0, totalToDelete: toDeleteTotal, cancellationToken, onDeleteProgress);
                // This returns before the constant leg starts, but the finally block still
                // restores calculation, screen updating and events. The cache stays populated with
                // the relevant names from sweep 1.
                if (cancellationToken.IsCancellationRequested) return false;

                int deletedConstants = DeleteNames(constantsToDelete, "constant",
                    deletedSoFar: deleted, totalToDelete: toDeleteTotal, cancellationToken, onDeleteProgress);

                try
                {
                    LogHelper.Info($"BuildCacheAndRemoveRefNames: deleted={deleted} #REF + {deletedConstants} constant names in {deleteClock.ElapsedMilliseconds} ms, cached={_nameCache[workbook].Count} names");
                }
                catch { }

                // Success requires that no cancellation arrived and that every collected name was
                // deleted. A single failed Delete, or stopping early, makes the method return
                // false even though the cache is already built.
                deletesCompleted = !cancellationToken.IsCancellationRequested
                    && deleted == refsToDelete.Count
                    && deletedConstants == constantsToDelete.Count;
            }
            finally
            {
                // Each property is restored in its own try, so a failure restoring one setting
                // does not stop the others from being restored.
                if (excelApp != null)
                {
                    try { excelApp.Calculation = originalCalculation; } catch { }
                    try { excelApp.ScreenUpdating = originalScreenUpdating; } catch { }
                    try { excelApp.EnableEvents = originalEnableEvents; } catch { }
                }
            }

            return deletesCompleted;
        }

        /// <summary>Deletes each name; returns how many were deleted without error.</summary>
        private static int DeleteNames(List<Name> names, string kind)
        {
            return DeleteNames(names, kind,
                deletedSoFar: 0, totalToDelete: names.Count, CancellationToken.None, onDeleteProgress: null);
        }

        private static int DeleteNames(List<Name> names, string kind, int deletedSoFar, int totalToDelete, CancellationToken cancellationToken, Action<int, int> onDeleteProgress)
        {
            int deleted = 0;
            foreach (var n in names)
            {
                string nameText = null;
                try
                {
                    nameText = n.Name;
                    // The text is read before Delete so that the warning can still name the object
                    // after a failed delete. When even the read fails, "?" is logged instead.
                    n.Delete();
                    deleted++;
                }
                catch (Exception ex)
                {
                    ExceptionUtils.LogExceptionWarn(ex, "BuildCacheAndRemoveRefNames -> delete failed for " + kind + " name=" + (nameText ?? "?"), null, true);
                }

                // The modulo uses the success count, not the loop position, so progress fires
                // while the count sits at a multiple of 50. That includes 0 before anything is
                // deleted and repeats while deletes keep failing. Cancellation is seen only at
                // those points.
                if (deleted % ProgressInterval == 0)
                {
                    // Adding deletedSoFar lets the constant leg continue the numbering of the
                    // #REF! leg. With 30 #REF! and 70 constants, the second leg reports against a
                    // total of 100, starting from 30.
                    onDeleteProgress?.Invoke(deletedSoFar + deleted, totalToDelete);
                    if (cancellationToken.IsCancellationRequested)
                        return deleted;
                }
            }
            return deleted;
        }

        /// <summary>
        /// True when a name's RefersTo references #REF! (deleted range).
        /// </summary>
        private static bool IsRefFormula(string refersTo) =>
            refersTo != null && refersTo.Contains("#REF!");

        /// <summary>
        /// True when a name's value is a literal constant (error, array or string)
        /// that does not parse as the kept widget kind; such names can be deleted.
        /// </summary>
        public static bool IsDeletableConstant(string refersTo) =>
            IsNonReferenceConstant(refersTo) && AddinInterfaces.Models.Widgets.WidgetBaseInfo.ParseNameRangeValue(refersTo, out _) == Talvezo.DotNet.ServerModels.WidgetKind.Unset;

        /// <summary>
        /// True when the RefersTo is a literal constant rather than a cell/range/formula:
        /// starts with "=" then "{" (array) / "\"" (string) / "#" (error like #Name?, #REF!).
        /// </summary>
        public static bool IsNonReferenceConstant(string refersTo)
        {
            // The string must be at least two characters long and start with '=', since only the
            // character after '=' decides. For example, "=\"x\"" is a constant and "=Sheet1!$A$1"
            // is not.
            if (string.IsNullOrWhiteSpace(refersTo) || refersTo.Length < 2 || refersTo[0] != '=')
                return false;
            char c = refersTo[1];
            return c == '{' || c == '"' || c == '#';
        }

        /// <summary>
        /// Names that Excel itself manages: _xlfn.* (function extensions such as
        /// _xlfn.IFS), _xlws.* and _xlnm.* (Print_Area, Print_Titles...).
        /// </summary>
        public static bool IsExcelReservedName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return false;
            var bang = name.LastIndexOf('!');
            // A trailing '!' leaves no core, so the whole text is tested instead. Sheet-scoped
            // reserved names such as "Sheet1!_xlnm.Print_Area" are matched by their core.
            var core = (bang >= 0 && bang < name.Length - 1) ? name.Substring(bang + 1) : name;
            return core.StartsWith("_xl", StringComparison.OrdinalIgnoreCase); // _xlfn. / _xlws. / _xlnm.
        }

        #region helpers

        private NameKey CreateKeyForName(Name excelName)
        {
            NameScope scope;
            string worksheetName = null;

            var parent = excelName.Parent;
            var parentSheet = parent as Worksheet;
            // Only names whose Parent is a Worksheet get a sheet part. Every other parent produces
            // a key with a null WorksheetName.
            if (parentSheet != null)
            {
                scope = NameScope.Worksheet;
                worksheetName = this.Normalize(parentSheet.Name);
            }
            else
            {
                scope = NameScope.Workbook;
            }

            // The key uses the full Name text as read from Excel, which may include a sheet prefix
            // for sheet-scoped names.
            return new NameKey(scope, Normalize(excelName.Name), worksheetName);
        }

        private string Normalize(string s) => (s ?? string.Empty).Trim();

        private string GetCoreName(string name)
        {
            if (name.IsNullOrWhiteSpace()) return name;
            var bang = name.LastIndexOf('!');
            // The text is split at the last '!', so only the part after the final bang is kept. A
            // name ending in '!' is returned unchanged.
            return (bang >= 0 && bang < name.Length - 1) ? name.Substring(bang + 1) : name;
        }

        private bool IsRelevant(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return false;

            var core = GetCoreName(name);

            foreach (var prefix in RelevantNamePrefixes)
            {
                // Prefixes are tested on the core name, ignoring case. For example,
                // "Sheet1!DRTotal" and "widgetA" are relevant, while "xdr" is not.
                if (core.StartsWithNoCase(prefix))
                    return true;
            }
            return false;
        }

        #endregion
    }
}
