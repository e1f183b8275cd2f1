/*
 * Extension methods over Excel interop workbooks, sheet collections and tables (ListObjects) that
 * find, create, rename and delete worksheets, tables, defined names, charts, connections and
 * pivots. Many methods wrap each COM call in try/catch, log through ExceptionUtils, and return
 * false, null or whatever was gathered so far instead of throwing; a few have no catch of their
 * own, such as GetFirstWorksheet, GetLastSheet and the lazy Name iterators. Name helpers build on
 * each other: each AddOrUpdate method calls Names.Add and then the matching Set method, and
 * single-name deletes go through TryDeleteNamedValues. New sheets come from GetOrCreateSheet or
 * AddUniqueSheet, and free sheet names from GetNextSheetName.
 */
using CommonExcelObjects;
using DotNetUtils;
using ExcelDna.Integration;
using Microsoft.Office.Interop.Excel;
using Talvezo.DotNet.WinUtils;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

// ReSharper disable once CheckNamespace
namespace ExcelExtensions
{
    public static class WorkbookExtensions
    {
        /// <summary>
        /// Closes without saving, then releases the COM reference. A null workbook returns false.
        /// If Close throws, the release is skipped and false is returned after logging.
        /// </summary>
        public static bool CloseAndClean(this Workbook wb)
        {
            try
            {
                if (wb != null)
                {
                    wb.Close(SaveChanges: false);
                    MarshalHelpers.ReleaseComObject(wb);
                    return true;
                }
            }
            catch (Exception e)
            {
                ExceptionUtils.LogExceptionError(e);
            }
            return false;
        }


        /// <summary>
        /// Finds the copy by comparing the sheets before and after Copy, because Copy returns no
        /// sheet. If no new sheet is found, it falls back to the position right after insertAfter.
        /// Example: insertAfter.Index is 3, so the fallback reads Worksheets[4]. The copy is then
        /// renamed and set visible or very hidden; a rename clash throws to the caller.
        /// </summary>
        public static _Worksheet CopyWorksheet(this Workbook wb, _Worksheet sheetToCopy,_Worksheet insertAfter,string name, bool visible)
        {
            // Read before the copy is made, so it is the index that insertAfter had before the new
            // sheet was placed after it.
            var beforeIndex = insertAfter.Index;
            LogHelper.Info($"Copying worksheet {sheetToCopy.Name} with index {sheetToCopy.Index} and setting after {insertAfter.Name} with index {beforeIndex}");
            var beforeSheets = new HashSet<_Worksheet>();

            foreach (_Worksheet existingSheet in wb.Worksheets)
                beforeSheets.Add(existingSheet);

            // A very hidden source is set to plain hidden only for the Copy call, then put back,
            // so its visibility is the same afterwards.
            if (sheetToCopy.Visible == XlSheetVisibility.xlSheetVeryHidden)
            {
                sheetToCopy.Visible = XlSheetVisibility.xlSheetHidden;
                sheetToCopy.Copy(Type.Missing, insertAfter);
                sheetToCopy.Visible = XlSheetVisibility.xlSheetVeryHidden;
            }
            else
            {
                sheetToCopy.Copy(Type.Missing, insertAfter);
            }

            
            _Worksheet newSheet = null;
            // The first sheet in workbook order that was not in the snapshot is taken as the copy.
            foreach (_Worksheet sheet in wb.Worksheets)
            {
                if (!beforeSheets.Contains(sheet))
                {
                    newSheet = sheet;
                    LogHelper.Info($"Newly created sheet is at {newSheet.Index}, old name {newSheet.Name}");
                    break;
                }
            }
            beforeSheets.Clear();

            if (newSheet == null)
            {
                LogHelper.Warn($"Trying to get new sheet by index {beforeIndex + 1}");
                newSheet = wb.Worksheets[beforeIndex + 1];
            }

            newSheet.Name = name;
            newSheet.Visible = visible ? XlSheetVisibility.xlSheetVisible : XlSheetVisibility.xlSheetVeryHidden;
            return newSheet;
        }

        public static _Worksheet GetFirstWorksheet(this Workbook wb)
        {
            // Interop collections are 1-based, so index 1 is the first worksheet; an empty
            // collection or any COM error throws to the caller.
            return wb.Worksheets[1];
        }

        /// <summary>
        /// A lookup of a missing style throws, and that throw is what sends control to Styles.Add.
        /// Null is returned only when both the lookup and the add fail.
        /// </summary>
        public static Style AddOrGetStyle(this Workbook wb, string newName)
        {
            Style s = null;
            try
            {

                s = wb.Styles[newName];
            }
            catch
            {
                try
                {
                    s = wb.Styles.Add(Name: newName);
                }
                catch (Exception ex)
                {
                    ExceptionUtils.LogExceptionError(ex);
                }
            }

            return s;
        }

        /// <summary>
        /// Returns the names of worksheets that report protection through TryGetIsProtected. A null
        /// workbook gives an empty list. A failure partway through returns the names found before
        /// it.
        /// </summary>
        public static List<string> GetProtectedSheets(this Workbook wb)
        {
            var sheetNames = new List<string>();
            try
            {
                if (wb == null)
                {
                    return sheetNames;
                }
                
                foreach (_Worksheet sheet in wb.Worksheets)
                {
                    if (sheet.TryGetIsProtected())
                    {
                        sheetNames.Add(sheet.Name);
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex);
            }
            return sheetNames;
        }

        /// <summary>
        /// Reads only workbook structure protection (ProtectStructure), not protection on
        /// individual sheets; null or a COM failure answers false.
        /// </summary>
        public static bool IsProtected(this Workbook wb)
        {
            try
            {
                if (wb == null)
                {
                    return false;
                }

                return wb.ProtectStructure;
            }
            catch (Exception e)
            {
                ExceptionUtils.LogExceptionError(e);
            }
            return false;
        }

        public static _Worksheet GetLastSheet(this Workbook wb)
        {
            // Worksheets.Count used as a 1-based index is the last worksheet.
            return wb.Worksheets[wb.Worksheets.Count];
        }

        /// <summary>
        /// Builds (table name, sheet name) pairs for every table whose name contains containsName,
        /// ignoring case. The set drops duplicate pairs. A failing sheet is logged and skipped. A
        /// failure outside the sheet loop returns null, not an empty set, so callers must check for
        /// null.
        /// </summary>
        public static HashSet<KeyValuePair<string, string>> GetListObjectsNameContains(this Workbook wb, string containsName)
        {
            var names = new HashSet<KeyValuePair<string, string>>();
            try
            {
                foreach (_Worksheet sh in wb.Worksheets)
                {
                    try
                    {
                        foreach (var v in sh.ListObjects)
                        {
                            var li = (ListObject)v;
                            var name = li.Name;
                            var pair = new KeyValuePair<string, string>(name, sh.Name);
                            if (!names.Contains(pair) && name.ContainsNoCase(containsName))
                            {
                                names.Add(pair);
                            }
                        }
                    }
                    catch (Exception ex2)
                    {
                        ExceptionUtils.LogExceptionWarn(ex2, "GetListObjectsNameContains->OverSheets");
                    }
                }

                return names;
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionWarn(ex, "GetListObjectsNameContains");
            }
            return null;
        }

        /// <summary>
        /// The lookup runs outside this try, but GetListObjectByName catches its own errors. When
        /// no table matches, false is returned without a log.
        /// </summary>
        public static bool TryRenameListObject(this Workbook wb, string name, string newName)
        {
            ListObject li = GetListObjectByName(wb, name);
            try
            {
                if (li != null)
                {
                    li.Name = newName;
                    return true;
                }
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionWarn(ex, "TryRenameListObject");
            }
            return false;
        }
        
        /// <summary>
        /// Searches firstSheet first, when given, then every worksheet in order, firstSheet
        /// included again, and returns the first match. A sheet whose lookup throws is logged and
        /// skipped. Null means no match.
        /// </summary>
        public static ListObject GetListObjectByName(this Workbook wb, string name, _Worksheet firstSheet = null)
        {
            try
            {
                {
                    // New! Support for sheet loop
                    ListObject currentWorkSheetLo = firstSheet?.ListObjects.GetListObjectByName(name);
                    if (currentWorkSheetLo != null)
                    {
                        return currentWorkSheetLo;
                    }

                    foreach (_Worksheet sh in wb.Worksheets)
                    {
                        try
                        {
                            ListObject lo = sh.ListObjects.GetListObjectByName(name);
                            if (lo != null)
                            {
                                return lo;
                            }
                        }
                        catch (Exception ex)
                        {
                            ExceptionUtils.LogExceptionWarn(ex, "GetListObjectByName->OverSheets");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionWarn(ex,"GetListObjectByName");
            }

            return null;
        }

        /// <summary>
        /// Only the file name and the access mode are set; xlNoChange keeps the current access
        /// mode, and every other SaveAs option is left to Excel by Type.Missing.
        /// </summary>
        public static bool SaveAsWorkbook(this Workbook wb, string saveAsFileName)
        {
            try
            {
                LogHelper.Info("Saving as " + saveAsFileName);
                wb.SaveAs(saveAsFileName, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                    XlSaveAsAccessMode.xlNoChange);
                return true;
            }
            catch (Exception e)
            {
                ExceptionUtils.LogExceptionError(e);
            }

            return false;
        }

        public static bool SaveWorkbook(this Workbook wb)
        {
            try
            {
                wb.Save();
                return true;
            }
            catch (Exception e)
            {
                ExceptionUtils.LogExceptionError(e);
            }

            return false;
        }
        
        /// <summary>
        /// Each chart's name is read before the chart is selected. A chart whose select fails is
        /// logged and still kept in the list.
        /// </summary>
        public static List<string> GetAllChartNames(this Workbook wb)
        {
            var allCharts = new List<string>();
            try
            {
                // ChartObjects() called with no argument gives the sheet's whole chart collection,
                // which is cast to ChartObjects to enumerate it.
                foreach (Worksheet sheet in wb.Worksheets)
                {
                    foreach (ChartObject chartObject in (ChartObjects)sheet.ChartObjects())
                    {
                        try
                        {
                            allCharts.Add(chartObject.Name);
                            chartObject.Select();
                        }
                        catch (Exception e)
                        {
                            ExceptionUtils.LogExceptionError(e, "Get chart object.");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                ExceptionUtils.LogExceptionError(e);
            }
            return allCharts;
        }

        /// <summary>
        /// Groups defined names by the full address of the range each one refers to. Example: names
        /// A and B both on the same cell give one key holding {A, B}. Names whose address is blank,
        /// or whose range lookup throws, are skipped; the throw is logged as a warning.
        /// </summary>
        public static Dictionary<string, HashSet<string>> GetRangeNamesMappings(this Workbook wb)
        {
            Dictionary<string, HashSet<string>> res = new Dictionary<string, HashSet<string>>();
            Range range;
            try
            {
                foreach (Name namedRange in wb.Names)
                {
                    try
                    {
                        range = namedRange.SafeGetRange();
                        string address = range.TryGetFullAddress();
                        // A blank address means the name has no resolvable range, so it gets no
                        // key at all.
                        if (!address.IsNullOrWhiteSpace())
                        {
                            if (!res.ContainsKey(address))
                            {
                                res.Add(address, new HashSet<string>());
                            }
                            string name = namedRange.Name;
                            if (!name.IsNullOrWhiteSpace() && !res[address].Contains(name)) 
                            {
                                res[address].Add(name);
                            }
                        }
                    }
                    catch (Exception ex2)
                    {
                        ExceptionUtils.LogExceptionWarn(ex2, "inner -> WorkbookExtensions->GetRangeNamesMappings");
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, "WorkbookExtensions->GetRangeNamesMappings");
            }

            return res;
        }
        
        /// <summary>
        /// Returns every workbook-level name whose range has exactly the same full-address string
        /// as the given range. The comparison is plain string equality, so the two addresses must
        /// be written the same way to match.
        /// </summary>
        public static HashSet<string> GetRangeNames(this Workbook wb, Range range)
        {
            HashSet<string> res = new HashSet<string>();
            Range indexedRange;
            try
            {
                string rangeFullAddress = range.TryGetFullAddress();
                
                foreach (Name namedRange in wb.Names)
                {
                    try
                    {
                        indexedRange = namedRange.SafeGetRange();

                        if ((indexedRange.TryGetFullAddress()) == rangeFullAddress)
                        {
                            res.Add(namedRange.Name);
                        }
                        
                    }
                    catch (Exception ex2)
                    {
                        ExceptionUtils.LogExceptionWarn(ex2, "inner -> WorkbookExtensions->GetRangeNames");
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, "WorkbookExtensions->GetRangeNames");
            }
            return res;
        }

        /// <summary>
        /// Lists only the Names collection of the workbook. Names held on a sheet's own Names
        /// collection are gathered by GetAllNamedRangesFromWorkSheets instead.
        /// </summary>
        public static List<string> GetAllNamedRanges(this Workbook wb)
        {
            var allNamedRanges = new List<string>();
            try
            {
                foreach (Name name in wb.Names)
                {
                    try
                    {
                        allNamedRanges.Add(name.Name);
                    }
                    catch (Exception ex2)
                    {
                        ExceptionUtils.LogExceptionWarn(ex2, "inner -> WorkbookExtensions->GetAllNamedRanges");
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, "WorkbookExtensions->GetAllNamedRanges");
            }
            return allNamedRanges;
        }
        
        /// <summary>
        /// Walks each worksheet's own Names collection, converting each sheet through AsWorksheet,
        /// and concatenates the names in sheet order; duplicates across sheets are kept.
        /// </summary>
        public static List<string> GetAllNamedRangesFromWorkSheets(this Workbook wb)
        {
            var allNamedRanges = new List<string>();
            try
            {
                foreach (var sheet in wb.Worksheets)
                {
                    _Worksheet worksheet = sheet.AsWorksheet();
                    foreach (Name name in worksheet.Names)
                    {
                        try
                        {
                            allNamedRanges.Add(name.Name);
                        }
                        catch (Exception ex2)
                        {
                            ExceptionUtils.LogExceptionWarn(ex2, "inner -> WorkbookExtensions->GetAllNamedRanges");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, "WorkbookExtensions->GetAllNamedRanges");
            }
            return allNamedRanges;
        }

        /// <summary>
        /// A lazy iterator with no try/catch: nothing runs until the caller enumerates, and COM or
        /// regex errors surface at that point. Blank names are never matched.
        /// </summary>
        public static IEnumerable<Name> GetMatchingNamesByRegEx(this Workbook wb, Regex regex)
        {
            foreach (Name name in wb.Names)
            {
                var nameStr = name.Name;
                if (nameStr != null && !nameStr.IsNullOrWhiteSpace() && regex.IsMatch(nameStr))
                    yield return name;
            }
        }

        /// <summary>
        /// Matches on each name's Value, not its Name; names with a null or blank value are
        /// skipped. Like the iterator above it runs lazily and lets errors through.
        /// </summary>
        public static IEnumerable<Name> GetMatchingNamesByTheirValueRegEx(this Workbook wb, Regex regex)
        {
            foreach (Name name in wb.Names)
            {
                var value = name?.Value; 
                if (value != null)
                {
                    if (!value.IsNullOrWhiteSpace() && regex.IsMatch(value))
                    {
                        yield return name;
                    }
                }
            }
        }

        /// <summary>
        /// Names.Add is tried first and any failure is only logged. SetNamedValue then writes the
        /// value, so the return value comes from that call, and it is false when the name still
        /// does not exist.
        /// </summary>
        public static bool AddOrUpdateNamedValue(this Workbook wb, string namedRange, string value)
        {
           
            try
            {
                wb.Names.Add(Name: namedRange, RefersTo: value);
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, "AddOrUpdateNamedValue name="+ namedRange);
            }

            return SetNamedValue(wb, namedRange, value);
        }


        /// <summary>
        /// Same pattern with RefersTo: Add, log any failure, then set RefersTo on the name and
        /// return whether that set worked.
        /// </summary>
        public static bool AddOrUpdateNamedRefersTo(this Workbook wb,string namedRange, Object refersTo)
        {
            try
            {
                wb.Names.Add(Name: namedRange, RefersTo: refersTo);
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, "AddOrUpdateNamedRefersTo name="+ namedRange);
            }
            return SetNamedRefersTo(wb, namedRange, refersTo);
        }
        
        /// <summary>
        /// R1C1 version of the method above: the name is added with RefersToR1C1, then the same
        /// value is set again through SetNamedRefersToR1C1.
        /// </summary>
        public static bool AddOrUpdateNamedRefersToR1C1(this Workbook wb,string namedRange, Object refersToR1C1)
        {
            try
            {
                wb.Names.Add(Name: namedRange, RefersToR1C1: refersToR1C1);
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, "AddOrUpdateNamedRefersTo name="+ namedRange);
            }
            return SetNamedRefersToR1C1(wb, namedRange, refersToR1C1);
        }

        /// <summary>
        /// The range is passed to Names.Add as RefersTo, and refersTo is then set on the name.
        /// </summary>
        public static bool AddOrUpdateNamedRangeWithRefersTo(this Workbook wb, Range range, string namedRange, Object refersTo)
        {
            try
            {
                wb.Names.Add(Name: namedRange, RefersTo: range);
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, "AddOrUpdateNamedRefersTo name=" + namedRange);
            }
            return SetNamedRefersTo(wb, namedRange, refersTo);
        }

        /// <summary>
        /// Names.Item throws for an unknown name, so a missing name ends in the catch, gets logged,
        /// and returns false.
        /// </summary>
        public static bool SetNamedRefersTo(this Workbook wb, string namedRange, Object refersTo)
        {
            try
            {
                wb.Names.Item(namedRange).RefersTo = refersTo;
                return true;
            }
            catch (Exception e)
            {
                ExceptionUtils.LogExceptionError(e, "SetNamedRefersTo -> set value -> name=" + namedRange);
            }
            return false;
        }
        
        public static bool SetNamedRefersToR1C1(this Workbook wb, string namedRange, object refersToR1C1)
        {
            try
            {
                wb.Names.Item(namedRange).RefersToR1C1 = refersToR1C1;
                return true;
            }
            catch (Exception e)
            {
                ExceptionUtils.LogExceptionError(e, "SetNamedRefersToR1C1 -> set value -> name=" + namedRange);
            }
            return false;
        }

        /// <summary>
        /// Checks existence first, so a missing name returns false without an exception or a log
        /// entry.
        /// </summary>
        public static bool SetNamedValue(this Workbook wb, string namedRange, string value)
        {
            try
            {
                if (!NameExists(wb.Names, namedRange))
                {
                    return false;
                }

                wb.Names.Item(namedRange).Value = value;
                return true;
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, "SetNamedValue -> set value -> name=" + namedRange);
            }

            return false;
        }

        private static bool NameExists(Names names, string nameToCheck)
        {
            // Linear scan of all names using ==, so the match is ordinal and case-sensitive.
            return names.Cast<Name>().Any(n => n.Name == nameToCheck);
        }

        public static bool SetNamedValueWithRetry(this Workbook wb,string namedRange, string value, int maxRetries = 5)
        {
            // The return value is true only when the value was set. Excel still busy after the
            // last attempt, or any other failure, returns false.
            var isServerBusy = false;
            var valueSet = false;
            // Raised before each attempt, so the first attempt logs retry=2. With maxRetries 5 the
            // attempts run at counts 2 to 6 and the loop stops once 6 is above 5. Attempts at
            // counts below maxRetries log a warning; later ones log an error.
            var retryCount = 1;
            do
            {
                try
                {
                    retryCount++;
                    wb.Names.Item(namedRange).Value =
                        value;
                    isServerBusy = false;
                    valueSet = true;
                }
                catch (COMException comException)
                {
                    var msg = $"SetNamedValue -> set value -> name={namedRange}, retry={retryCount}";
                    if (retryCount < maxRetries)
                    {
                        ExceptionUtils.LogExceptionWarn(comException, msg);
                    }
                    else
                    {
                        ExceptionUtils.LogExceptionError(comException, msg);
                    }
                    
                    // VBA_E_IGNORE: Excel is busy
                    if (comException.ErrorCode == -2146777998)
                    {
                        // Only this error code marks Excel as busy. Any other COMException leaves
                        // the flag as it was, so a first-attempt failure of another kind ends the
                        // loop.
                        isServerBusy = true;
                    }
                }
                catch (Exception ex)
                {
                    ExceptionUtils.LogExceptionError(ex, $"SetNamedValue general exception -> set value -> name=" + namedRange);
                }

                // Runs after every attempt, including a successful one, so each call waits at
                // least 100 ms.
                System.Threading.Thread.Sleep(100);

            } while (isServerBusy && retryCount <= maxRetries);

            return valueSet;
        }


     
        
        /// <summary>
        /// Each name is deleted in its own try, so an unknown name, where Item throws, is logged as
        /// a warning and the rest are still processed. A null sequence is caught by the outer
        /// handler.
        /// </summary>
        public static void TryDeleteNamedValues(this Workbook wb,IEnumerable<string> namedRanges)
        {
            
            try{
                foreach (string namedRange in namedRanges)
                {
                    try
                    {
                        wb.Names.Item(namedRange)?.Delete();
                    }
                    catch (Exception ex)
                    {
                        ExceptionUtils.LogExceptionWarn(ex, $"TryDeleteNamedValues name="+ namedRange);
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex);
            }
        }
    
        /// <summary>
        /// Wraps the single name in a one-element set and reuses the batch delete, which already
        /// logs per-name failures.
        /// </summary>
        public static void TryDeleteNamedValue(this Workbook wb,string namedRange)
        {
            try
            {
                TryDeleteNamedValues(wb,new HashSet<string>() { namedRange });
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionWarn(ex, $"TryDeleteNamedValue name=" + namedRange);
            }
        }

        /// <summary>
        /// Renames by assigning a new Name on the looked-up entry; an unknown old name or a
        /// rejected new name logs an error and returns false.
        /// </summary>
        public static bool TryRenameNamedValue(this Workbook wb, string namedRange, string newNamedRange)
        {
            try
            {
                wb.Names.Item(namedRange).Name = newNamedRange;
                return true;
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, "TryRenameNamedValue -> old_name=" + namedRange+ " new_name="+ newNamedRange);
            }
            return false;
        }

        /// <summary>
        /// Collects the full names of workbook names that contain any of the given fragments,
        /// ignoring case. The set is copied to an array again for each name. A failure returns the
        /// matches found so far.
        /// </summary>
        public static List<string> TryGetNamedValueContains(this Workbook wb, HashSet<string> namedRanges)
        {
            List<string> namedRangesContains = new List<string>();
            try
            {
                foreach (Name name in wb.Names)
                {
                    var fullName = name.Name;
                    if (name.Name.ContainsAnyNoCase(namedRanges.ToArray()))
                    {
                        namedRangesContains.Add(fullName);
                    }
                }
            }
            catch (Exception e)
            {
                ExceptionUtils.LogExceptionError(e);
            }
            return namedRangesContains;
        }

        /// <summary>
        /// Single-fragment form of the method above.
        /// </summary>
        public static List<string> TryGetNamedValueContains(this Workbook wb, string namedRange)
        {
            return wb.TryGetNamedValueContains(new HashSet<string>() {namedRange});
        }

        /// <summary>
        /// Lazy and case-sensitive: yields every name whose Name equals namedRange exactly, and
        /// lets enumeration errors through.
        /// </summary>
        public static IEnumerable<Name> GetMatchingNames(this Workbook wb, string namedRange)
        {
            foreach (Name name in wb.Names)
            {
                if (name.Name == namedRange) yield return name;
            }
        }

        /// <summary>
        /// The missing-name error is recognised by ExcelExceptions.IsNameNotFound and not logged,
        /// so a missing name returns null quietly; other errors are logged and also return null.
        /// </summary>
        public static Name TryGetNamedValue(this Workbook wb, string namedRange)
        {
            try
            {
                
                return wb.Names.Item(namedRange);
            }
            catch (Exception ex)
            {
                if (!ExcelExceptions.IsNameNotFound(ex))
                {
                    ExceptionUtils.LogExceptionError(ex, "TryGetNamedValue -> get value -> name=" + namedRange);
                }
            }

            return null;
        }

        /// <summary>
        /// Answers whether the range is one of the comma-separated areas in the name's RefersTo.
        /// Example: RefersTo "=Sheet1!$A$1,Sheet1!$B$2" splits into "Sheet1!$A$1" and
        /// "Sheet1!$B$2", each compared with the range's address. A missing name, blank addresses,
        /// a blank RefersTo or any error answers false.
        /// </summary>
        public static bool DoesRangeExistsInNameRange(this Workbook workbook, string namedRangeName, Range range)
        {
            try
            {
                Name nameRange = workbook.TryGetNamedValue(namedRangeName);
                if (nameRange == null)
                {
                    return false;
                }

                // Two address forms are built, one for each value of the first flag, so an area
                // matches whichever of the two forms it is written in.
                string rangeFullAddressWithApostrophe =
                    range.TryGetFullAddressWithoutExcelName(true, false);
                string rangeFullAddress =
                    range.TryGetFullAddressWithoutExcelName(false, false);
                if (rangeFullAddressWithApostrophe.IsNullOrWhiteSpace() || rangeFullAddress.IsNullOrWhiteSpace())
                {
                    return false;
                }

                string nameRangeRefersTo = nameRange.RefersTo;
                if (nameRangeRefersTo.IsNullOrWhiteSpace())
                {
                    return false;
                }

                return nameRangeRefersTo.Split(',').Any(rn =>
                {
                    if (rn.IsNullOrWhiteSpace())
                    {
                        return false;
                    }

                    // Only the first area starts with '=', so stripping it and the spaces after
                    // commas makes every area comparable with the plain address.
                    var rnTrim = rn.TrimStart('=').Trim();
                    
                    return rnTrim == rangeFullAddressWithApostrophe || rnTrim == rangeFullAddress;
                });
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, $"DoesRangeExistsInNameRange Failed! namedRange = " + namedRangeName);
                return false;
            }
        }
        
        /// <summary>
        /// Merges refersToList into an existing name: the old RefersTo is cleaned for
        /// worksheetName, combined with the new references, and the name is then replaced. An empty
        /// list or a missing name returns early, so this never creates a new name despite its
        /// title.
        /// </summary>
        public static void AddOrCreateRangeToNamedRange(this Workbook workbook, string namedRangeName, HashSet<string> refersToList , string worksheetName, bool cleanUndefinedRef = true)
        {
            try
            {
                if (refersToList.IsNullOrEmpty())
                {
                    return;
                }
                
                Name nameRange = workbook.TryGetNamedValue(namedRangeName);
                
                if (nameRange == null)
                {
                    return;
                }
            
                var nameRangeRefersTo = nameRange.RefersTo?.ToString();

                var nameRangeRefersToWithWorksheet = NameRangeHelper.CleanRefersToFromUndefinedRef(nameRangeRefersTo, worksheetName);
            
            
                var newRefersTo = NameRangeHelper.CreateRefersToFromSeveralRefersTos(nameRangeRefersToWithWorksheet, refersToList);
            
                if (!string.IsNullOrEmpty(newRefersTo))
                {
                    // The name is replaced rather than edited: the old entry is deleted and a new
                    // one with the same name is added with the merged reference.
                    nameRange.SafeDelete();
                    workbook.Names.Add(namedRangeName, newRefersTo);
                }
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, $"AddOrCreateRangeToNamedRange Failed! namedRange = " + namedRangeName);
            }
        }

        /// <summary>
        /// Searches only the sheet-level Names collections, in sheet order, and returns the first
        /// hit. Sheets where the name is missing are passed over without logging.
        /// </summary>
        public static Name TryGetNamedValueFromWorksheet(this Workbook wb, string namedRange)
        {
            foreach(var sheet in wb.Worksheets)
            {
                try
                { 
                    Name name = sheet.AsWorksheet().Names.Item(namedRange);
                    if(name != null)
                    {
                        return name;
                    }
                }
                catch (Exception ex)
                {
                    if (!ExcelExceptions.IsNameNotFound(ex))
                    {
                        ExceptionUtils.LogExceptionError(ex, "TryGetNamedValue -> get value -> name=" + namedRange);
                    }
                } 
            }

            return null;
        }

        /// <summary>
        /// Unlike TryGetNamedValue, a missing name here is logged as an error before null is
        /// returned.
        /// </summary>
        public static string TryGetNamedValueAsString(this Workbook wb, string namedRange)
        {
            try{
                
                Name name = wb.Names.Item(namedRange);
                if(name != null){
                    return name.Value;
                }

            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, "TryGetNamedValueAsString -> get value -> name=" + namedRange);
            }

            return null;
        }

        /// <summary>
        /// The result is selected whether it was found or just created, which undoes the
        /// reselection of the old active sheet that GetOrCreateSheet does.
        /// </summary>
        public static Worksheet GetOrCreateAndSelectSheet(this Workbook wb, string name, bool hide = false, bool veryhide = false, Worksheet sheetToCopy = null)
        {
            var res = wb.GetOrCreateSheet(name, hide, veryhide, sheetToCopy);
            res.SafeSelect();
            return res;
        }

        /// <summary>
        /// Looks the sheet up by name; if that fails, appends a new sheet or a copy of sheetToCopy
        /// at the end, names it, and hides it if asked. Very hidden wins over hidden. The
        /// previously active sheet is then selected again. Null is returned if creation fails
        /// before the sheet exists.
        /// </summary>
        public static Worksheet GetOrCreateSheet(this Workbook wb, string name, bool hide = false,bool veryhide = false, Worksheet sheetToCopy = null)
        {
            Worksheet workSheet = null;
            // Captured before any sheet is added, so the original active sheet can be selected
            // again afterwards; with no active sheet the first sheet is used.
            var origActiveSheet = wb.ActiveSheet != null ? wb.ActiveSheet.Index : 1 ;
            try
            {
                // Sheets indexed by an unknown name throws, so a missing sheet is logged here as a
                // warning and handled as null below.
                workSheet = wb.Sheets[name];
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionWarn(ex, $"Sheet {name} does not exists.");  
            }
            
            if (workSheet == null)
            {
                try
                {
                    LogHelper.Info($"Adding new sheet {name}");
                    if (sheetToCopy == null)
                    {
                        
                        workSheet = wb.Sheets.Add(After: wb.Sheets[wb.Sheets.Count]);
                    }
                    else
                    {
                        // Copy returns no sheet, so the copy is read back as the last sheet, since
                        // it was placed after the last one.
                        sheetToCopy.Copy(After: wb.Sheets[wb.Sheets.Count]);
                        workSheet = wb.Sheets[wb.Sheets.Count];

                    }
                    // If this rename fails, the new sheet is still returned, under its default
                    // name and not hidden.
                    workSheet.Name = name;
                    if (veryhide)
                    {
                        workSheet.Visible = XlSheetVisibility.xlSheetVeryHidden;
                    }
                    else if (hide)
                    {
                        workSheet.Visible = XlSheetVisibility.xlSheetHidden;
                    }

                    try
                    {
                        wb.Sheets[origActiveSheet].Select();
                    }
                    catch (Exception ex)
                    {
                        ExceptionUtils.LogExceptionWarn(ex, $"Error selecting active sheet.");
                    }
                }
                catch (Exception ex)
                {
                    ExceptionUtils.LogExceptionError(ex, "GetOrCreateSheet - Error creating new sheet!");
                }
            }

            return workSheet;
        }
        


        public static Worksheet GetOrCreateHiddenSheet(this Workbook wb, string name)
        {
            return wb.GetOrCreateSheet(name, true);
        }

        public static Worksheet GetOrCreateVeryHiddenSheet(this Workbook wb, string name)
        {
            return wb.GetOrCreateSheet(name, false, true);
        }

        /// <summary>
        /// Only a newly created sheet is protected; an existing sheet with that name is returned as
        /// it is. Unlike GetOrCreateSheet, the add and rename are outside any try, so their
        /// failures reach the caller.
        /// </summary>
        public static Worksheet GetOrCreateProtectedSheet(this Workbook wb, string name)
        {
            Worksheet sh = null;
            try
            {
                sh = wb.Sheets[name];
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionWarn(ex, $"Sheet {name} does not exists.");  
            }
            
            if (sh == null)
            {
                LogHelper.Info($"Adding new sheet {name}");
                sh = wb.Sheets.Add(After: wb.Sheets[wb.Sheets.Count]);
                sh.Name = name;
                sh.Protect();
            }
            
            try
            {
                sh.SafeSelect();
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionWarn(ex, $"Error selecting active sheet.");
            }
            
            return sh;
            
        }

        /// <summary>
        /// A missing sheet is logged only at debug level and gives null.
        /// </summary>
        public static Worksheet GetSheet(this Workbook wb, string name)
        {
            Worksheet sh = null;
            try
            {
                sh = wb.Sheets[name];
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionDebug(ex, $"GetSheet - wanted name {name}");
            }

            return sh;
        }

        public static void TryRefreshAll(this Workbook wb)
        {
            try
            {
                wb.RefreshAll();
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex);
            }
        }

        /// <summary>
        /// Checks for cancellation before each sheet and returns at once when it is set; the token
        /// is also passed to each per-sheet refresh.
        /// </summary>
        public static void TryRefreshPivotsByListName(this Workbook wb, string includeName, string excludeName, ProgressTick progressTick, System.Threading.CancellationToken cts)
        {
            foreach (_Worksheet sh in wb.Worksheets)
            {
                if (cts.IsCancellationRequested)
                {
                    return;
                }
                sh.TryRefreshPivotsByListName(includeName, excludeName, progressTick, cts);
            }
        }
        
        /// <summary>
        /// Collects at most one circular-reference cell per worksheet, recorded with its address
        /// and sheet name; sheets reporting none add nothing.
        /// </summary>
        public static ExcelCellReferences SheetsWithCircularReferences(this Workbook wb)
        {
            var namedRefs = new ExcelCellReferences();
            foreach (_Worksheet sh in wb.Worksheets)
            {
                Range range = sh.SafeGetCircularReference();
                if (range != null)
                {
                    namedRefs.Add(new ExcelCellReference()
                    {
                        Cell = range.TryGetAddress(), Sheet = sh.Name
                    });
                }
            }

            return namedRefs;
        }

        /// <summary>
        /// Refreshes only connections whose name contains the given text, ignoring case.
        /// Cancellation ends the loop before the next connection. A failed refresh is logged and
        /// the loop goes on.
        /// </summary>
        public static void TryRefreshConnectionsByListName(this Workbook wb, string name, System.Threading.CancellationToken cts)
        {
            try
            {
                foreach (WorkbookConnection conn in wb.Connections)
                {
                    if (cts.IsCancellationRequested)
                    {
                        break;
                    }
                    var connName = conn.Name;
                    if (connName.ContainsNoCase(name))
                    {
                        try
                        {
                            LogHelper.Info("Refresh connection " + connName);
                            conn.Refresh();
                        }
                        catch (Exception ex)
                        {
                            ExceptionUtils.LogExceptionError(ex, "Error in connection refresh " + connName);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex);
            }
        }
        

        public static void TryRefreshPivots(this Workbook wb)
        {
            foreach (_Worksheet sh in wb.Worksheets)
            {
                sh.TryRefreshPivots();
            }
        }

        /// <summary>
        /// Each worksheet deletes at most one table by that name, so if tables of that name exist
        /// on several sheets, each sheet deletes its own.
        /// </summary>
        public static void TryDeleteTableByName(this Workbook wb, string name)
        {
            foreach (_Worksheet sh in wb.Worksheets)
            {
                sh.ListObjects.SafeDeleteObjectByName(name);
            }
        }

        /// <summary>
        /// An unknown name makes the Worksheets lookup throw, which is logged as a warning, so a
        /// missing sheet is a no-op.
        /// </summary>
        public static void TryDeleteSheetByName(this Workbook wb, string name)
        {
            try
            {
                Worksheet sh = wb.Worksheets[name];
                sh?.Delete();
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionWarn(ex);
            }
        }

        public static void TryRenameSheetByName(this Workbook wb, string name, string newName)
        {
            try
            {
                Worksheet sh = wb.Worksheets[name];
                if (sh != null)
                {
                    sh.Name = newName;
                }
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionWarn(ex);
            }
        }

        /// <summary>
        /// Tries "name 1", "name 2", and so on, and returns the first one that no worksheet has as
        /// a pivot table. Example: with "Sales 1" on any sheet, "Sales 2" is tried next. A sheet
        /// whose lookup throws counts as not having that name.
        /// </summary>
        public static string GetUniquePivotTableName(this Workbook wb, string name)
        {
            int counter = 1;
            while (true)
            {
                var potentialName = $"{name} {counter}";
                string res = potentialName;

                foreach (_Worksheet sh in wb.Worksheets)
                {
                    try
                    {
                        // Finding the name on any sheet rules out this candidate and stops the
                        // sheet scan.
                        if (sh.PivotTables(potentialName) != null)
                        {
                            // name already exists
                            res = null;
                            break;
                        }
                    }
                    catch
                    {
                        res = potentialName;
                        
                    }
                    
                }

                if (res != null)
                {
                    return res;
                }
                counter++;
            }
        }
        
        
        /// <summary>
        /// The sheet is added first and named afterwards, so the name check also sees the new
        /// sheet's default name. With addCounter true by default, base "Data" becomes "Data1" even
        /// when "Data" is free.
        /// </summary>
        public static _Worksheet AddUniqueSheet(this Workbook wb, string baseName, _Worksheet after, bool addCounter = true)
        {
            Sheets sheets = wb.Sheets;
            var newSheet = (_Worksheet) sheets.Add(After: after);
            newSheet.Name = sheets.GetNextSheetName(baseName, addCounter);
            return newSheet;
        }

        public static string GetUniqueSheetName(this Workbook wb, string baseName, bool addCounter = true)
        {
            return wb.Sheets.GetNextSheetName(baseName, addCounter);
        }

        public static _Worksheet TryGetWorksheetByName(this Workbook wb, string worksheetName)
        {
            _Worksheet worksheet = null;
            try
            {
                worksheet = wb.Sheets[worksheetName];
            }
            catch (Exception exc)
            {
                ExceptionUtils.LogExceptionError(exc);
            }
            
            return worksheet;
        }
        
        public static List<string> TryGetWorksheetsNames(this Workbook wb)
        {
            var worksheetsNames = new List<string>();
            try
            {
                // Names are read lazily inside AddRange, so a sheet that fails to convert stops
                // the list at that sheet, and the error is logged.
                var names = wb.Sheets.Cast<object>().Select(sheet => sheet.AsWorksheet().Name);
                worksheetsNames.AddRange(names);
            }
            catch (Exception exc)
            {
                ExceptionUtils.LogExceptionError(exc);
            }
            
            return worksheetsNames;
        }

        /// <summary>
        /// Each name goes through TryDeleteNamedValue, which logs its own failures, so the outer
        /// catch here is rarely reached.
        /// </summary>
        public static void DeleteNameRanges(this Workbook wb, HashSet<string> namedRanges)
        {
            foreach (string namedRange in namedRanges)
            {
                try
                {
                    wb.TryDeleteNamedValue(namedRange);
                }
                catch (Exception ex)
                {
                    ExceptionUtils.LogExceptionError(ex);
                }
            }
        }

        /// <summary>
        /// Returns true only if a table was found and Delete did not throw; no match gives false
        /// without a log.
        /// </summary>
        public static bool SafeDeleteObjectByName(this ListObjects listObjects, string name)
        {
            try
            {
                var lo = listObjects.GetListObjectByName(name);
                lo?.Delete();
                return lo != null;
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, "SafeDeleteObjectByName " + name);
                return false;
            }
        }

        /// <summary>
        /// A sheet name not yet taken: <paramref name="baseName"/> itself, or with a number after it
        /// (from 1) when it is taken or <paramref name="addCounter"/> asks for one; cut to Excel's 31
        /// characters.
        /// </summary>
        public static string GetNextSheetName(this Sheets sheets, string baseName, bool addCounter = false)
        {
            // Names are compared ignoring case, and chart sheets are included, since each sheet is
            // read through dynamic.
            var taken = new HashSet<string>(sheets.Cast<object>().Select(s => (string)((dynamic)s).Name), StringComparer.OrdinalIgnoreCase);
            // Cuts the base so base plus suffix fits in 31 characters. Example: a 30-character
            // base with suffix "12" keeps its first 29 characters, then "12". The counter is added
            // with no separator.
            string Fit(string suffix) => (baseName.Length + suffix.Length > 31 ? baseName.Substring(0, 31 - suffix.Length) : baseName) + suffix;
            // Without a counter the plain name is used when free. Example: "Report" is taken and
            // so is "Report1", so the loop below stops at "Report2".
            if (!addCounter && !taken.Contains(Fit("")))
            {
                return Fit("");
            }

            int i = 1;
            while (taken.Contains(Fit(i.ToString())))
            {
                i++;
            }

            return Fit(i.ToString());
        }

        public static IEnumerable<string> GetAllSheetNames(this Sheets sheets)
        {
            // Materialised with ToList, so the names are read once, here, and later changes to the
            // collection are not reflected.
            return sheets.Cast<object>().Select(s => (string)((dynamic)s).Name).ToList();
        }

        public static IEnumerable<Worksheet> GetSheetsStartWithString(this Sheets sheets, string prefix)
        {
            // OfType keeps only worksheets, so chart sheets are left out. The prefix test ignores
            // case, and the result is a list built at call time.
            return sheets.OfType<Worksheet>().Where(s => s.Name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        /// <summary>Turns full calculation on; answers the value it had, or null when it could not be set.</summary>
        public static bool? TryForceFullCalculation(this Workbook wb)
        {
            try
            {
                bool before = wb.ForceFullCalculation;
                wb.ForceFullCalculation = true;
                return before;
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, nameof(TryForceFullCalculation));
                return null;
            }
        }

        /// <summary>
        /// A caller can pass back a non-null result of TryForceFullCalculation to undo it; failures
        /// are only logged.
        /// </summary>
        public static void TryRestoreForceFullCalculation(this Workbook wb, bool value)
        {
            try
            {
                wb.ForceFullCalculation = value;
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, nameof(TryRestoreForceFullCalculation));
            }
        }

        public static _Worksheet SafeGetParentSheet(this ListObject listObject)
        {
            try
            {
                // A null table gives null. A table whose range cannot be read logs the error and
                // also gives null.
                return listObject?.Range.Worksheet;
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, nameof(SafeGetParentSheet));
                return null;
            }
        }

        /// <summary>
        /// A clashing or invalid name makes the set throw, which is logged with the attempted name,
        /// and false is returned.
        /// </summary>
        public static bool SafeRenameListObject(this ListObject listObject, string name)
        {
            try
            {
                listObject.Name = name;
                return true;
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, nameof(SafeRenameListObject) + " " + name);
                return false;
            }
        }

        public static bool SafeDeleteListObject(this ListObject listObject)
        {
            try
            {
                listObject.Delete();
                return true;
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, nameof(SafeDeleteListObject));
                return false;
            }
        }

        /// <summary>Applies the table's own filters again, so rows changed since are shown or hidden by them.</summary>
        public static void ReApplyTableFilter(this ListObject listObject)
        {
            // The table's current filters are read and passed straight back in, so no filter
            // criteria change.
            listObject.ApplyFilterOptions(listObject.GetFilters());
        }
    }
}
