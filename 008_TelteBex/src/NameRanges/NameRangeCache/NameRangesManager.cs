/*
 * Keeps Excel workbook defined names and a per-workbook name cache in step. Most writes go to the
 * Excel workbook first through _nameActionHandler. Only when that succeeds does the code fetch the
 * Name back and upsert it into _nameCacheStore, or evict it. Most reads query the cache instead of
 * walking workbook.Names. Single-name lookups try a trimmed, case-insensitive cache match first
 * and then fall back to a live lookup through the handler. Typed reads and writes go through
 * _factory, which is built with AddOrUpdateNamedValue as its write callback. Failures are logged
 * and become false, null or empty results, but many methods still throw ArgumentNullException for
 * null arguments.
 */
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Widgets;
using DotNetUtils;
using ExcelExtensions;
using Microsoft.Extensions.Logging;
using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace TelteBex.NameRanges.NameRangeCache
{
    /// <summary>
    /// Single owner of workbook name-range logic:
    /// cache, handler, safe-execution wrappers, and business logic.
    /// </summary>
    public class NameRangesManager : INameRangesManager
    {
        /// <summary>
        /// Created with AddOrUpdateNamedValue as its callback, so typed handlers it hands out have
        /// a write path into this class.
        /// </summary>
        private readonly INameRangesHandlerFactory _factory;
        /// <summary>
        /// Per-workbook cache of Name objects that most lookups here query instead of enumerating
        /// workbook.Names; every successful write in this class is mirrored into it.
        /// </summary>
        private readonly INameCacheStore _nameCacheStore;
        /// <summary>
        /// Performs the Excel-side work; its boolean result decides whether the cache is touched at
        /// all.
        /// </summary>
        private readonly ISafeNameActionHandler _nameActionHandler;

        /// <summary>
        /// Builds its own collaborators rather than receiving them, so there is no injection point
        /// for replacing the store or handler.
        /// </summary>
        public NameRangesManager()
        {
            _nameCacheStore = new NameCacheStore();
            _factory = new NameRangesHandlerFactory(AddOrUpdateNamedValue);
            _nameActionHandler = new SafeNameActionHandler();
        }

        /// <summary>
        /// A failed write returns false with the cache untouched. Once the write has succeeded, a
        /// cache-sync failure is only logged as a warning and true is still returned, so the cache
        /// may lag behind the workbook.
        /// </summary>
        public bool SetNamedValueWithRetry(Workbook workbook, string namedRange, string value, int maxRetries = 5)
        {
            if (!_nameActionHandler.SetNamedValueWithRetry(workbook, namedRange, value, maxRetries))
            {
                return false;
            }

            try
            {
                // The handler only reports success, so the Name is looked up again to get an
                // object to cache.
                Name name = _nameActionHandler.TryGetWorkbookName(workbook, namedRange);
                if (name != null)
                {
                    _nameCacheStore.Upsert(workbook, name);
                }
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionWarn(ex, $"SetNamedValueWithRetry -> cache sync failed for name={namedRange}");
            }

            return true;
        }

        /// <summary>
        /// Tries the cache first: a cached match is deleted through the handler and evicted. Only
        /// when nothing matches in the cache does it fall through to the handler's delete-by-text,
        /// which leaves the cache alone. An exception in the cache path returns false without
        /// trying that fallback.
        /// </summary>
        public bool TryDeleteName(Workbook workbook, string namedRange)
        {
            if (workbook == null) throw new ArgumentNullException(nameof(workbook));
            if (string.IsNullOrWhiteSpace(namedRange)) return false;

            try
            {
                // Normalize only trims, and the comparison ignores case, so " Total " finds a
                // cached "total".
                string normalizedName = Normalize(namedRange);
                Name cachedName = _nameCacheStore
                    .Where(workbook, n => string.Equals(Normalize(n), normalizedName, StringComparison.OrdinalIgnoreCase))
                    .FirstOrDefault();
                if (cachedName != null)
                {
                    if (!_nameActionHandler.SafeDelete(workbook, cachedName))
                    {
                        return false;
                    }
                    _nameCacheStore.RemoveByName(workbook, cachedName);
                    return true;
                }
            }
            catch (Exception ex)
            {
                // Name-not-found is an expected outcome here, so only other exceptions are logged.
                if (!ExcelExceptions.IsNameNotFound(ex))
                {
                    ExceptionUtils.LogExceptionError(ex, $"TryDeleteName -> Workbook (cache) -> name={namedRange}");
                }

                return false;
            }

            // Reached only when no cached name matched.
            return _nameActionHandler.TryDeleteName(workbook, namedRange);
        }

        /// <summary>
        /// Resolves the target from the cache or, on a miss, from the live workbook. It can clear
        /// the referenced cells, then deletes through SafeDelete so cache eviction follows the same
        /// path. A failure while clearing is logged as a warning and does not stop the deletion.
        /// </summary>
        public bool SafeDeleteName(Workbook workbook, string namedRange, bool clearContents = true)
        {
            if (workbook == null) throw new ArgumentNullException(nameof(workbook));
            if (string.IsNullOrWhiteSpace(namedRange)) return false;

            try
            {
                var normalized = Normalize(namedRange);

                var cached = _nameCacheStore
                    .Where(workbook, n => string.Equals(Normalize(n), normalized, StringComparison.OrdinalIgnoreCase))
                    .FirstOrDefault();

                // The live fallback lets names that were never cached still be deleted.
                Name target = cached ?? _nameActionHandler.TryGetWorkbookName(workbook, namedRange);
                if (target == null) return false;

                if (clearContents)
                {
                    try
                    {
                        // When SafeGetRange yields null, clearing is skipped and the name is still
                        // deleted.
                        Range r = target.SafeGetRange();
                        r?.TryClearContents();
                    }
                    catch (Exception ex)
                    {
                        ExceptionUtils.LogExceptionWarn(ex, $"SafeDeleteName -> clear contents failed for name={namedRange}");
                    }
                }

                return SafeDelete(workbook, target);
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, $"SafeDeleteName name={namedRange}");
                return false;
            }
        }

        /// <summary>
        /// The Excel deletion decides the result. Eviction errors are swallowed because the
        /// workbook name is already gone, and true is returned regardless.
        /// </summary>
        public bool SafeDelete(Workbook workbook, Name name)
        {
            if (!_nameActionHandler.SafeDelete(workbook, name))
            {
                return false;
            }

            try
            {
                _nameCacheStore.RemoveByName(workbook, name);
            }
            catch
            {
            }

            return true;
        }

        /// <summary>
        /// Bulk delete driven only by the cache. Names that exist in the workbook but are not
        /// cached are not deleted. Deletion uses the SafeDelete extension on the Name rather than
        /// the handler, and each failure is logged and skipped.
        /// </summary>
        public void DeleteNameRanges(Workbook workbook, HashSet<string> namedRanges)
        {
            if (workbook == null) throw new ArgumentNullException(nameof(workbook));
            if (namedRanges == null || namedRanges.Count == 0) return;

            // Targets are trimmed and matched ignoring case, so {" Total "} selects a cached name
            // whose text is "total".
            var set = new HashSet<string>(namedRanges.Select(Normalize), StringComparer.OrdinalIgnoreCase);

            // ToList takes a snapshot because RemoveByName changes the cache inside the loop.
            foreach (var name in _nameCacheStore.GetAll(workbook).ToList())
            {
                // Names whose text cannot be read come back blank and are skipped.
                string nameText = _nameActionHandler.TryGetNameText(name, "DeleteNameRanges");
                if (string.IsNullOrWhiteSpace(nameText)) continue;

                var key = Normalize(nameText);
                if (!set.Contains(key)) continue;

                try
                {
                    name.SafeDelete();
                    _nameCacheStore.RemoveByName(workbook, name);
                }
                catch (Exception ex)
                {
                    ExceptionUtils.LogExceptionWarn(ex, $"DeleteNameRanges -> delete failed -> name={nameText}");
                }
            }
        }

        /// <summary>
        /// After the handler binds the name to the range, the name is upserted into the cache.
        /// Unlike SetNamedValueWithRetry, an exception during that sync returns false even though
        /// Excel has already changed.
        /// </summary>
        public bool SetCellByNamedRange(Workbook workbook, Worksheet worksheet, string namedRange, Range range)
        {
            if (!_nameActionHandler.SetCellByNamedRange(workbook, worksheet, namedRange, range))
            {
                return false;
            }

            try
            {
                Name name = _nameActionHandler.TryGetWorkbookName(workbook, namedRange);
                if (name != null)
                {
                    _nameCacheStore.Upsert(workbook, name);
                }

                return true;
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, $"NameRangesManager->SetCellByNamedRange name={namedRange}");
                return false;
            }
        }

        /// <summary>
        /// Same path as AddOrUpdateNamedValue, including its cache refresh and its return value.
        /// </summary>
        public bool SetNamedValue(Workbook workbook, string namedRange, string value)
        {
            return AddOrUpdateNamedValue(workbook, namedRange, value);
        }

        /// <summary>
        /// Merges new references into a name's existing RefersTo. It reads the current definition
        /// and optionally strips undefined references for worksheetName. It then combines the
        /// result with refersToList and writes it back through AddOrUpdateNamedRefersToR1C1, which
        /// also syncs the cache. A blank name, an empty list or an empty merged result ends the
        /// call with nothing written; errors are logged, not thrown.
        /// </summary>
        public void AddOrCreateRangeToNamedRange(
            Workbook workbook,
            string namedRangeName,
            HashSet<string> refersToList,
            string worksheetName,
            bool cleanUndefinedRef = true)
        {
            if (workbook == null) throw new ArgumentNullException(nameof(workbook));
            if (string.IsNullOrWhiteSpace(namedRangeName)) return;
            if (refersToList.IsNullOrEmpty()) return;

            try
            {
                string refersToNew = _nameActionHandler.TryGetRefersTo(workbook, namedRangeName);
                if (cleanUndefinedRef) refersToNew = NameRangeHelper.CleanRefersToFromUndefinedRef(refersToNew, worksheetName);
                refersToNew = NameRangeHelper.CreateRefersToFromSeveralRefersTos(refersToNew, refersToList);

                // An empty merge result would clear the definition, so nothing is written.
                if (string.IsNullOrEmpty(refersToNew)) return;

                AddOrUpdateNamedRefersToR1C1(workbook, namedRangeName, refersToNew);
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, $"AddOrCreateRangeToNamedRange Failed! namedRange = {namedRangeName}");
            }
        }

        /// <summary>
        /// Affects only the cached entries for this workbook; the workbook's names themselves are
        /// untouched.
        /// </summary>
        public void ClearNameCache(Workbook workbook)
        {
            _nameCacheStore.Clear(workbook);
        }

        /// <summary>
        /// Removes deprecated #REF! names and primes the name cache from workbook.
        /// </summary>
        public bool CleanRefNamesAndPrimeCache(Workbook workbook)
        {
            // Both overloads delegate entirely to the store, and the bool returned is the store's.
            if (workbook == null) throw new ArgumentNullException(nameof(workbook));
            return _nameCacheStore.BuildCacheAndRemoveRefNames(workbook);
        }

        /// <summary>
        /// Scans workbook once: removes deprecated #REF! names and primes cache with the live ones.
        /// Supports progress + cancellation for large workbooks.
        /// </summary>
        public bool CleanRefNamesAndPrimeCache(Workbook workbook, CancellationToken cancellationToken, Action<int, int> onScanProgress, Action<int, int> onDeleteProgress)
        {
            if (workbook == null) throw new ArgumentNullException(nameof(workbook));
            // The two callbacks receive int pairs whose meaning is set by the store.
            return _nameCacheStore.BuildCacheAndRemoveRefNames(workbook, cancellationToken, onScanProgress, onDeleteProgress);
        }

        /// <summary>
        /// Answers from the cache only, so names added in Excel outside this class are missing
        /// until synced.
        /// </summary>
        public IEnumerable<string> GetAllWorkbookNameValues(Workbook workbook)
        {
            return _nameCacheStore.GetAllNameTexts(workbook);
        }

        /// <summary>
        /// Walks the live workbook.Names rather than the cache and upserts each name whose Parent
        /// is this worksheet. It only adds or refreshes entries; it never evicts names that no
        /// longer exist.
        /// </summary>
        public void SyncWorksheetNames(Workbook workbook, _Worksheet worksheet)
        {
            if (workbook == null) throw new ArgumentNullException(nameof(workbook));
            if (worksheet == null) throw new ArgumentNullException(nameof(worksheet));

            try
            {
                foreach (Name name in workbook.Names)
                {
                    try
                    {
                        // Parent is matched by object reference, not by sheet name. A failure on
                        // one name is swallowed so the rest of the scan continues.
                        if (name?.Parent is _Worksheet ws && ReferenceEquals(ws, worksheet))
                        {
                            _nameCacheStore.Upsert(workbook, name);
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, $"SyncWorksheetNames failed for worksheet={worksheet?.Name}");
            }
        }

        /// <summary>
        /// Counts live workbook names, not cached ones; a null Names collection or a COM failure
        /// gives 0.
        /// </summary>
        public int GetWorkbookNamesCount(Workbook workbook)
        {
            if (workbook == null) throw new ArgumentNullException(nameof(workbook));
            try
            {
                return workbook.Names?.Count ?? 0;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Worksheet-scoped name texts from the cache only.
        /// </summary>
        public IEnumerable<string> GetAllWorksheetsNameValues(Workbook workbook)
        {
            return _nameCacheStore.GetWorksheetNameTexts(workbook);
        }

        public IEnumerable<Name> GetNamesByPredicate(Workbook workbook, Func<string, bool> predicate)
        {
            if (predicate == null) throw new ArgumentNullException(nameof(predicate));

            return _nameCacheStore.Where(workbook, predicate);
        }

        /// <summary>
        /// Lazy iterator: the store filters with the predicate, then each Name's text is read
        /// through the handler and the predicate is applied again. Unreadable (null) texts are
        /// dropped, so the predicate runs twice per surviving name.
        /// </summary>
        public IEnumerable<string> GetNameValuesByPredicate(Workbook workbook, Func<string, bool> predicate)
        {
            foreach (Name name in _nameCacheStore.Where(workbook, predicate))
            {
                string nameText = _nameActionHandler.TryGetNameText(name, "GetNameValuesByPredicate");
                if (nameText != null && predicate(nameText))
                {
                    yield return nameText;
                }
            }
        }

        /// <summary>
        /// Matches on each name's value rather than its text. As an iterator, the null checks run
        /// at the first MoveNext, not at the call.
        /// </summary>
        public IEnumerable<NameWithValue> GetNamesWithValuesByValueRegex(Workbook workbook, Regex regex)
        {
            if (workbook == null) throw new ArgumentNullException(nameof(workbook));
            if (regex == null) throw new ArgumentNullException(nameof(regex));

            // Snapshot named ranges; value read can throw when a named range has no valid references (#NAME?).
            List<Name> snapshot = _nameCacheStore.GetAll(workbook).ToList();
            foreach (Name name in snapshot)
            {
                string nameValue = null;
                try
                {
                    nameValue = name?.Value?.ToString();
                }
                catch
                {
                    continue;
                }

                // In Excel's object model a Name's Value is the formula text it refers to. The
                // regex therefore sees strings such as =Sheet1!$A$1, not cell contents, and blank
                // values are skipped.
                if (!StringUtils.IsNullOrWhiteSpace(nameValue) && regex.IsMatch(nameValue))
                {
                    yield return new NameWithValue(name, nameValue);
                }
            }
        }

        /// <summary>
        /// Cache first, live lookup second. Returns null for a blank name, a missing name or a
        /// failed value read; apart from a null workbook it does not throw.
        /// </summary>
        public string TryGetNamedValueAsString(Workbook workbook, string namedRange)
        {
            if (workbook == null) throw new ArgumentNullException(nameof(workbook));
            if (string.IsNullOrWhiteSpace(namedRange)) return null;

            try
            {
                var normalized = Normalize(namedRange);

                // Prefer cache (fast)
                var cached = _nameCacheStore.Where(workbook, n => string.Equals(Normalize(n), normalized, StringComparison.OrdinalIgnoreCase))
                               .FirstOrDefault();

                Name name = cached ?? _nameActionHandler.TryGetWorkbookName(workbook, namedRange);
                if (name == null) return null;

                try
                {
                    return name.Value?.ToString();
                }
                catch (Exception ex)
                {
                    ExceptionUtils.LogExceptionError(ex, $"TryGetNamedValueAsString -> get value -> name={namedRange}");
                    return null;
                }
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, $"NameRangesManager->TryGetNamedValueAsString name={namedRange}");
                return null;
            }
        }

        /// <summary>
        /// Returns true only when RefersToRange yields a range. Any exception, including for names
        /// whose definition is not a cell reference, is logged as an error and reported as false.
        /// </summary>
        public bool DoesNameRefersToRange(Workbook workbook, string namedRange)
        {
            if (workbook == null) throw new ArgumentNullException(nameof(workbook));
            if (string.IsNullOrWhiteSpace(namedRange)) return false;

            try
            {
                var normalized = Normalize(namedRange);

                var cached = _nameCacheStore.Where(workbook, n => string.Equals(Normalize(n), normalized, StringComparison.OrdinalIgnoreCase))
                               .FirstOrDefault();

                Name name = cached ?? _nameActionHandler.TryGetWorkbookName(workbook, namedRange);
                if (name == null) return false;

                try
                {
                    // If it fails, Excel will throw here
                    return name.RefersToRange != null;
                }
                catch (Exception ex)
                {
                    ExceptionUtils.LogExceptionError(ex, $"DoesNameRefersToRange -> name={namedRange}");
                    return false;
                }
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, $"NameRangesManager->DoesNameRefersToRange name={namedRange}");
                return false;
            }
        }

        /// <summary>
        /// ToList materialises the matches, so the result is a fixed snapshot that later cache
        /// changes do not affect.
        /// </summary>
        public IEnumerable<Name> GetNamesByNameRegex(Workbook workbook, Regex regex)
        {
            if (regex == null) throw new ArgumentNullException(nameof(regex));
            return _nameCacheStore.WhereRegex(workbook, regex).ToList();
        }

        /// <summary>
        /// Returns the store's enumerable without copying, unlike GetNamesByNameRegex. Callers that
        /// delete while iterating need their own snapshot.
        /// </summary>
        public IEnumerable<Name> GetWorkbookRelevantNames(Workbook workbook)
        {
            if (workbook == null)
                throw new ArgumentNullException(nameof(workbook));

            return _nameCacheStore.GetAll(workbook);
        }

        /// <summary>
        /// Matches with a case-sensitive Contains anywhere in the text, not only at the start.
        /// Prefix "ab" selects "xab" but not "Ab1". As an iterator, the argument checks run on
        /// first enumeration.
        /// </summary>
        public IEnumerable<Name> GetWorksheetNamesByPrefix(Workbook workbook, _Worksheet worksheet, string prefix)
        {
            if (workbook == null) throw new ArgumentNullException(nameof(workbook));
            if (worksheet == null) throw new ArgumentNullException(nameof(worksheet));
            if (string.IsNullOrWhiteSpace(prefix)) yield break;

            foreach (Name name in _nameCacheStore.GetWorksheetNames(workbook, (Worksheet)worksheet).ToList())
            {
                string nameText = _nameActionHandler.TryGetNameText(name, "GetWorksheetNamesByPrefix");
                if (nameText == null) continue;
                if (nameText.Contains(prefix)) yield return name;
            }
        }

        /// <summary>
        /// A null workbook gets a fresh empty dictionary. Otherwise the store builds the
        /// range-to-names map, and the local dictionary is not used.
        /// </summary>
        public Dictionary<string, HashSet<string>> GetRangeNamesMappings(Workbook workbook)
        {
            Dictionary<string, HashSet<string>> mappings = new Dictionary<string, HashSet<string>>();
            if (workbook == null)
            {
                return mappings;
            }

            return _nameCacheStore.BuildRangeToNamesMap(workbook);
        }

        /// <summary>
        /// Null inputs or an unreadable address give an empty list. Otherwise the names cached for
        /// the address are returned, optionally filtered by matchingRegex. With ^ab, "abc" is kept
        /// and "xab" dropped, while a null regex keeps all.
        /// </summary>
        public List<string> GetNamesRangesFromRange(Workbook workbook, Range range, Regex matchingRegex = null)
        {
            var result = new List<string>();
            if (workbook == null || range == null)
            {
                return result;
            }

            string rangeAddress = range.TryGetAddress();
            if (rangeAddress.IsNullOrEmpty())
            {
                return result;
            }

            // Fast path: lookup in the shared scoped cache instead of scanning the
            // whole workbook's Names collection for every call.
            var cachedNames = _nameCacheStore.GetNamesForFullAddress(workbook, rangeAddress);
            foreach (var nameValue in cachedNames)
            {
                bool isMatchRegex = true;
                if (matchingRegex != null)
                {
                    isMatchRegex = matchingRegex.Match(nameValue).Success;
                }

                if (isMatchRegex)
                {
                    result.Add(nameValue);
                }
            }

            return result;
        }

        /// <summary>
        /// Despite the parameter name, each cached name text is tested with ContainsNoCase, not a
        /// starts-with check; the first hit returns true.
        /// </summary>
        public bool DoesWorkbookContainName(Workbook workbook, string prefix)
        {
            if (workbook == null) throw new ArgumentNullException(nameof(workbook));
            if (string.IsNullOrWhiteSpace(prefix)) return false;

            return _nameCacheStore.Any(workbook, nameText =>
                !string.IsNullOrWhiteSpace(nameText) &&
                nameText.ContainsNoCase(prefix));
        }

        /// <summary>
        /// Renames a Name object; returns false if Excel rejects the name (e.g. invalid/locked) or it no longer exists.
        /// Never propagates COM exceptions to callers.
        /// </summary>
        public bool SafeRenameName(Workbook workbook, string oldName, string newName)
        {
            if (workbook == null) throw new ArgumentNullException(nameof(workbook));
            if (string.IsNullOrWhiteSpace(oldName) || string.IsNullOrWhiteSpace(newName)) return false;

            try
            {
                // Unlike the other single-name lookups, this one tries the live workbook first and
                // only falls back to the cache.
                Name nameObj = _nameActionHandler.TryGetWorkbookName(workbook, oldName);
                if (nameObj == null)
                {
                    var normalizedOld = Normalize(oldName);
                    nameObj = _nameCacheStore.Where(workbook, n => string.Equals(Normalize(n), normalizedOld, StringComparison.OrdinalIgnoreCase))
                                             .FirstOrDefault();
                }
                if (nameObj == null) return false;

                // Build the OLD key from the pre-rename scope/owner BEFORE mutating nameObj.Name,
                // so we can evict exactly the stale entry regardless of workbook/worksheet ownership.
                NameScope oldScope;
                string oldSheetNorm = null;
                // A sheet-owned name gets a worksheet-scoped key carrying the trimmed sheet name.
                // Otherwise the key has workbook scope and a null sheet part. For example, a name
                // "Rate" on sheet "Input" gives (Worksheet, "Rate", "Input").
                if (nameObj.Parent is Worksheet sheet)
                {
                    oldScope = NameScope.Worksheet;
                    oldSheetNorm = Normalize(sheet.Name);
                }
                else
                {
                    oldScope = NameScope.Workbook;
                }

                var oldKey = new NameKey(oldScope, Normalize(oldName), oldSheetNorm);

                // If Excel rejects newName it throws here, before the cache is touched, and the
                // catch returns false.
                nameObj.Name = newName;

                // Evict stale entry under old name and insert under new name.
                _nameCacheStore.RemoveByKey(workbook, oldKey);
                _nameCacheStore.Upsert(workbook, nameObj);
                return true;
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, $"SafeRenameName old={oldName} new={newName}");
                return false;
            }
        }

        /// <summary>
        /// Lazy and prefiltered to this sheet. The predicate is called even when TryGetNameText
        /// returned null, which the sibling methods here treat as unreadable, so it must accept
        /// null.
        /// </summary>
        public IEnumerable<Name> GetWorksheetNamesByPredicate(Workbook workbook, Worksheet worksheet, Func<string, bool> predicate)
        {
            if (workbook == null) throw new ArgumentNullException(nameof(workbook));
            if (worksheet == null) throw new ArgumentNullException(nameof(worksheet));

            // Prefiltered by parent worksheet in cache.
            foreach (Name name in _nameCacheStore.GetWorksheetNames(workbook, worksheet))
            {
                string nameText = _nameActionHandler.TryGetNameText(name, "GetWorksheetNamesByPredicate");
                if (predicate(nameText))
                {
                    yield return name;
                }
            }
        }

        public IEnumerable<Name> GetWorksheetNamesByRegex(Workbook workbook, _Worksheet worksheet, string pattern)
        {
            if (workbook == null) throw new ArgumentNullException(nameof(workbook));
            if (worksheet == null) throw new ArgumentNullException(nameof(worksheet));
            if (string.IsNullOrWhiteSpace(pattern)) yield break;

            // A new compiled regex is built per call, ignoring case. Because this is an iterator,
            // an invalid pattern surfaces as an ArgumentException on the first enumeration.
            var regex = new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

            // Prefiltered by parent worksheet in cache.
            foreach (Name name in _nameCacheStore.GetWorksheetNames(workbook, (Worksheet)worksheet))
            {
                string nameText = _nameActionHandler.TryGetNameText(name, "GetWorksheetNamesByRegex");
                if (nameText == null) continue;

                if (regex.IsMatch(nameText))
                {
                    yield return name;
                }
            }
        }

        /// <summary>
        /// Whitespace-only arguments also raise ArgumentNullException. The lookup is a linear scan
        /// of every cached name, and the first candidate whose parent sheet and name both match,
        /// trimmed and ignoring case, is returned.
        /// </summary>
        public Name TryGetWorksheetName(Workbook workbook, string worksheetName, string name)
        {
            if (workbook == null) throw new ArgumentNullException(nameof(workbook));
            if (string.IsNullOrWhiteSpace(worksheetName)) throw new ArgumentNullException(nameof(worksheetName));
            if (string.IsNullOrWhiteSpace(name)) throw new ArgumentNullException(nameof(name));

            string normalizedWorksheetName = Normalize(worksheetName);
            string normalizedName = Normalize(name);

            // Only sheet-scoped names whose parent sheet and name both match are returned.
            foreach (Name candidate in _nameCacheStore.GetAll(workbook))
            {
                Worksheet parentWs;
                try
                {
                    // `as` yields null for names owned by the workbook, which are then skipped.
                    parentWs = candidate.Parent as Worksheet;
                }
                catch
                {
                    continue;
                }

                if (parentWs == null)
                {
                    continue;
                }

                string sheetNorm = null;
                string nameNorm = null;
                try
                {
                    // A failure reading either name skips the candidate instead of aborting the
                    // scan.
                    sheetNorm = Normalize(parentWs.Name);
                    nameNorm = Normalize(candidate.Name);
                }
                catch
                {
                    continue;
                }

                if (string.Equals(sheetNorm, normalizedWorksheetName, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(nameNorm, normalizedName, StringComparison.OrdinalIgnoreCase))
                {
                    return candidate;
                }
            }

            return null;
        }

        /// <summary>
        /// Empty set on null inputs or a blank address. The full address is built with illegal
        /// characters cleaned before it is looked up in the store.
        /// </summary>
        public HashSet<string> GetRangeNames(Workbook workbook, Range range)
        {
            HashSet<string> retval = new HashSet<string>();
            if (workbook == null || range == null)
            {
                return retval;
            }

            string fullRangeAddress = range.TryGetFullAddress(cleanIllegalChars: true);
            if (fullRangeAddress.IsNullOrWhiteSpace())
            {
                return retval;
            }

            // Fast path: single lookup in the shared scoped cache instead of allocating
            // Excel.Name COM objects for every defined name in the workbook.
            return _nameCacheStore.GetNamesForFullAddress(workbook, fullRangeAddress);
        }

        /// <summary>
        /// Sets a value using <see cref="INameRangesHandlerFactory"/> (typed handler keyed by <typeparamref name="T"/>), then syncs the shared scoped cache.
        /// </summary>
        public bool TrySetValue<T>(ICallContext context, string name, T value)
        {
            // This method does not touch the cache itself; the factory was built with
            // AddOrUpdateNamedValue as its write callback.
            try
            {
                var handler = _factory.GetNameRangeByType<T>();
                return handler.TrySetValue(context, name, value);
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, $"TrySetValue of {name} to {value}");
                return false;
            }
        }

        /// <summary>
        /// Reads a value using <see cref="INameRangesHandlerFactory"/> (typed handler keyed by <typeparamref name="T"/>).
        /// </summary>
        public T GetValue<T>(ICallContext context, string name)
        {
            // On failure default(T) is returned, for example 0 for int or null for string. Callers
            // cannot tell this apart from a stored default.
            try
            {
                var handler = _factory.GetNameRangeByType<T>();
                return handler.GetValue(context, name);
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, "GetValue of " + name);
            }

            return default(T);
        }

        public void TryDeleteNames(Workbook workbook, _Worksheet worksheet, string namedRange, bool contains = false)
        {
            // If the object is not a Worksheet, `as` yields null and the other overload throws
            // ArgumentNullException.
            Worksheet sheet = worksheet as Worksheet;
            TryDeleteNames(workbook, sheet, namedRange, contains);
        }

        /// <summary>
        /// Considers only names cached under this worksheet. Exact mode uses case-sensitive,
        /// untrimmed ==. Contains mode is a case-sensitive substring test, so "Hdr" deletes "Hdr_1"
        /// and "xHdr" but not "hdr".
        /// </summary>
        public void TryDeleteNames(Workbook workbook, Worksheet worksheet, string namedRange, bool contains = false)
        {
            if (workbook == null) throw new ArgumentNullException(nameof(workbook));
            if (worksheet == null) throw new ArgumentNullException(nameof(worksheet));
            if (string.IsNullOrWhiteSpace(namedRange)) return;

            // ToList snapshots the cache because SafeDelete evicts entries during the loop.
            foreach (Name name in _nameCacheStore.GetWorksheetNames(workbook, worksheet).ToList())
            {
                string nameText = _nameActionHandler.TryGetNameText(name, "TryDeleteNames");
                if (string.IsNullOrEmpty(nameText)) continue;

                bool shouldDelete = contains
                    ? nameText.Contains(namedRange)
                    : nameText == namedRange;

                if (!shouldDelete) continue;

                try
                {
                    // SafeDelete's false result is ignored, so a failed deletion just leaves that
                    // name in place.
                    SafeDelete(workbook, name);
                }
                catch (Exception ex)
                {
                    ExceptionUtils.LogExceptionWarn(ex, $"TryDeleteNames -> delete failed -> name={nameText}");
                }
            }
        }

        /// <summary>
        /// Despite the method name, this tests cached name texts, not values, with ContainsNoCase.
        /// </summary>
        public bool IsExistsNamedValueContains(Workbook workbook, _Worksheet worksheet, string substring)
        {
            if (workbook == null) throw new ArgumentNullException(nameof(workbook));
            if (worksheet == null) throw new ArgumentNullException(nameof(worksheet));
            if (string.IsNullOrWhiteSpace(substring)) return false;

            // GetWorksheetNameTexts is prefiltered by parent worksheet in the cache.
            foreach (string nameText in _nameCacheStore.GetWorksheetNameTexts(workbook, (Worksheet)worksheet))
            {
                if (string.IsNullOrWhiteSpace(nameText)) continue;

                if (nameText.ContainsNoCase(substring))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Null becomes "" and only surrounding whitespace is removed; case is handled by the
        /// callers' comparisons. For example, "  Foo " becomes "Foo".
        /// </summary>
        private static string Normalize(string s) => (s ?? string.Empty).Trim();

        /// <summary>
        /// The handler writes first; the name is then re-read and upserted. If the name cannot be
        /// found after the write, true is returned with no cache change. A cache exception returns
        /// false even though Excel was updated.
        /// </summary>
        public bool AddOrUpdateNamedRefersToR1C1(Workbook workbook, string namedRange, object refersToR1C1)
        {
            if (!_nameActionHandler.AddOrUpdateNamedRefersToR1C1(workbook, namedRange, refersToR1C1))
            {
                return false;
            }

            try
            {
                // Keep cache coherent even if Add/Update path didn’t return the Name
                Name name = _nameActionHandler.TryGetWorkbookName(workbook, namedRange);
                if (name != null) _nameCacheStore.Upsert(workbook, name);
                return true;
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, $"NameRangesManager->AddOrUpdateNamedRefersToR1C1 name={namedRange}");
                return false;
            }
        }

        /// <summary>
        /// Same write-then-sync sequence as the R1C1 variant, for an A1-style definition.
        /// </summary>
        public bool AddOrUpdateNamedRefersTo(Workbook workbook, string namedRange, object refersTo)
        {
            if (!_nameActionHandler.AddOrUpdateNamedRefersTo(workbook, namedRange, refersTo))
            {
                return false;
            }

            try
            {
                Name name = _nameActionHandler.TryGetWorkbookName(workbook, namedRange);
                if (name != null) _nameCacheStore.Upsert(workbook, name);
                return true;
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, $"NameRangesManager->AddOrUpdateNamedRefersTo name={namedRange}");
                return false;
            }
        }

        public bool TryAddNamedValue(Workbook workbook, string name, string value)
        {
            if (!_nameActionHandler.TryAddNamedValue(workbook, name, value))
            {
                return false;
            }

            // The refresh result is ignored: true is returned once the add succeeded.
            // AddOrUpdateNamedValue instead returns the refresh result.
            RefreshCacheAfterValueWrite(workbook, name, "TryAddNamedValue");
            return true;
        }

        /// <summary>
        /// Adds or updates a named range's value, then syncs the shared scoped cache.
        /// The shared cache is the single read source for name lookups, so writes must be
        /// mirrored there to be immediately visible to every subsequent lookup.
        /// </summary>
        public bool AddOrUpdateNamedValue(Workbook workbook, string name, string value)
        {
            if (!_nameActionHandler.AddOrUpdateNamedValue(workbook, name, value))
            {
                return false;
            }

            // False here can mean the Excel write succeeded but the cache refresh failed.
            return RefreshCacheAfterValueWrite(workbook, name, "AddOrUpdateNamedValue");
        }

        /// <summary>
        /// Drops the workbook-scoped key for the trimmed name, then upserts the live Name if it is
        /// found. Writing "Rate" removes (Workbook, "Rate", null) but not a sheet-scoped "Rate". If
        /// the live name is missing, or anything throws, the whole workbook's cache is cleared
        /// rather than left possibly stale. Every path that finds no error returns true.
        /// </summary>
        private bool RefreshCacheAfterValueWrite(Workbook workbook, string name, string operation)
        {
            try
            {
                Name nameObj = _nameActionHandler.TryGetWorkbookName(workbook, name);
                // The removal acts on the dictionary GetOrBuild returns.
                Dictionary<NameKey, Name> cache = _nameCacheStore.GetOrBuild(workbook);

                // Remove stale workbook-scope entry for that normalized name, if exists
                var key = new NameKey(NameScope.Workbook, Normalize(name), null);
                cache.Remove(key);

                if (nameObj != null)
                {
                    _nameCacheStore.Upsert(workbook, nameObj);
                    return true;
                }

                _nameCacheStore.Clear(workbook);
                return true;
            }
            catch (Exception ex)
            {
                _nameCacheStore.Clear(workbook);
                ExceptionUtils.LogExceptionError(ex, $"NameRangesManager->{operation} name={name}");
                return false;
            }
        }

        /// <summary>
        /// Live lookup then upsert. Returns false for a blank name, a name missing from the
        /// workbook, or a logged failure.
        /// </summary>
        public bool SyncNameFromWorkbook(Workbook workbook, string namedRange)
        {
            if (workbook == null) throw new ArgumentNullException(nameof(workbook));
            if (string.IsNullOrWhiteSpace(namedRange)) return false;

            try
            {
                Name nameObj = _nameActionHandler.TryGetWorkbookName(workbook, namedRange);
                if (nameObj == null) return false;

                _nameCacheStore.Upsert(workbook, nameObj);
                return true;
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, $"NameRangesManager->SyncNameFromWorkbook name={namedRange}");
                return false;
            }
        }

        /// <summary>
        /// Scans every live name for one whose RefersToRange is exactly the header cell on this
        /// worksheet, and caches each such name. It picks the first of them that is neither a table
        /// nor a widget name as the external header. Next it binds internalHeaderName to the cell,
        /// then re-applies the external name to the cell and syncs it.
        /// </summary>
        public bool SetExTableHeaderName(Workbook workbook, Worksheet worksheet, Range headerCell, string internalHeaderName)
        {
            if (workbook == null) throw new ArgumentNullException(nameof(workbook));
            if (worksheet == null) throw new ArgumentNullException(nameof(worksheet));
            if (headerCell == null) throw new ArgumentNullException(nameof(headerCell));
            if (string.IsNullOrWhiteSpace(internalHeaderName)) return false;

            try
            {
                var weCandidateFieldNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                // Excel collections are 1-based, hence iI starts at 1. Names.Count is re-read on
                // every pass, and an item that cannot be fetched is skipped.
                for (int iI = 1; iI <= workbook.Names.Count; iI++)
                {
                    Name nameItem = null;
                    try
                    {
                        nameItem = workbook.Names.Item(iI);
                    }
                    catch
                    {
                        continue;
                    }

                    if (nameItem == null) continue;

                    Range refersRange = null;
                    try
                    {
                        refersRange = nameItem.RefersToRange;
                    }
                    catch
                    {
                        continue;
                    }

                    if (refersRange == null) continue;

                    try
                    {
                        // The sheet is compared by name, ignoring case.
                        if (!string.Equals(refersRange.Worksheet?.Name, worksheet.Name, StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }

                        // Only a single-cell match counts: for a header at C5, a name referring to
                        // C5:C10 fails because Rows.Count is 6.
                        if (refersRange.Row == headerCell.Row &&
                            refersRange.Column == headerCell.Column &&
                            refersRange.Rows.Count == 1 &&
                            refersRange.Columns.Count == 1)
                        {
                            weCandidateFieldNames.Add(nameItem.Name);
                            _nameCacheStore.Upsert(workbook, nameItem);
                        }
                    }
                    catch
                    {
                        // ignore scan failures
                    }
                }

                string externalHeaderName = null;

                // HashSet order is not guaranteed, so when several names qualify, this code does
                // not determine which one is chosen.
                foreach (string candidateName in weCandidateFieldNames)
                {
                    string localName = candidateName;
                    // Strips a sheet prefix: "Sheet1!Price" becomes "Price". Text ending in '!' is
                    // left as is because at least one character must follow it.
                    int exclamationIndex = localName.LastIndexOf('!');
                    if (exclamationIndex >= 0 && exclamationIndex < localName.Length - 1)
                    {
                        localName = localName.Substring(exclamationIndex + 1);
                    }

                    if (WidgetTableField.IsTableNamedRange(localName))
                    {
                        continue;
                    }

                    if (WidgetBaseInfo.IsWidgetNamedRange(localName))
                    {
                        continue;
                    }

                    externalHeaderName = localName;
                    break;
                }

                // If binding the internal name fails, false is returned before the external name
                // is re-applied.
                if (!SetCellByNamedRange(workbook, worksheet, internalHeaderName, headerCell))
                {
                    return false;
                }

                if (!string.IsNullOrWhiteSpace(externalHeaderName))
                {
                    // The TrySetName result is ignored; SyncNameFromWorkbook then caches the name
                    // under its unprefixed local text.
                    headerCell.TrySetName(externalHeaderName);

                    SyncNameFromWorkbook(workbook, externalHeaderName);
                }

                return true;
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, $"NameRangesManager->SetExTableHeaderName name={internalHeaderName}");
                return false;
            }
        }
    }
}
