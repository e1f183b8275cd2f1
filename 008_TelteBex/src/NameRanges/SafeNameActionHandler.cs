/*
 * Wraps Excel interop operations on workbook and worksheet names so that failures are logged and
 * turned into null or false results, rather than exceptions reaching the caller. A null workbook
 * or worksheet is the one input that still throws. Blank names yield null or false. The
 * add-or-update methods first try to create the name, then assign its reference or value through a
 * separate lookup. Value writes go through one retry loop, which pauses briefly between attempts
 * when a particular COM error code is returned.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using DotNetUtils;
using Microsoft.Extensions.Logging;
using Microsoft.Office.Interop.Excel;
using ExcelExtensions;

namespace TelteBex.NameRanges
{
    public class SafeNameActionHandler : ISafeNameActionHandler
    {

        private static string Normalize(string s) => (s ?? string.Empty).Trim();

        /// <summary>
        /// Looks the name up in the workbook-level Names collection. Every failure returns null, so
        /// callers cannot tell a missing name from an interop fault. A failure recognised by
        /// IsNameNotFound is treated as expected and not logged; any other failure is logged as a
        /// warning.
        /// </summary>
        public Name TryGetWorkbookName(Workbook workbook, string namedRange)
        {
            if (workbook == null)
            {
                throw new ArgumentNullException(nameof(workbook));
            }

            if (string.IsNullOrWhiteSpace(namedRange))
            {
                return null;
            }
            try
            {
                var name = workbook.Names.Item(namedRange);
                return name;
            }
            catch (Exception ex)
            {
                if (!ex.IsNameNotFound())
                {
                    ExceptionUtils.LogExceptionWarn(ex, $"TryGetWorkbookName -> get name failed for {namedRange}");
                }

                return null;
            }
        }

        /// <summary>
        /// Builds on TryGetWorkbookName, so a blank, missing or unreadable name gives null before
        /// RefersTo is read. A failure while reading RefersTo also gives null, after a warning is
        /// logged.
        /// </summary>
        public string TryGetRefersTo(Workbook workbook, string namedRange)
        {
            var name = TryGetWorkbookName(workbook, namedRange);
            if (name == null)
            {
                return null;
            }
            try
            {
              return name.RefersTo?.ToString();
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionWarn(ex, $"TryGetRefersTo -> get RefersTo failed for {namedRange}");
                return null;
            }
        }

        /// <summary>
        /// Unlike the workbook lookup, this one logs every failure at error level, including a name
        /// that simply does not exist on the sheet. Callers that probe for optional names will
        /// therefore produce error log entries.
        /// </summary>
        public Name TryGetWorksheetName(Worksheet worksheet, string namedRange)
        {
            if (worksheet == null)
            {
                throw new ArgumentNullException(nameof(worksheet));
            }

            if (string.IsNullOrWhiteSpace(namedRange))
            {
                return null;
            }
            try
            {
                var name = worksheet.Names.Item(namedRange);
                return name;
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, $"TryGetWorksheetName -> get name failed for name={namedRange}");
                return null;
            }
        }

        /// <summary>
        /// The operation text is used only as the prefix of the warning message. A null Name and a
        /// failed read both return null.
        /// </summary>
        public string TryGetNameText(Name name, string operation)
        {
            if (name == null)
            {
                return null;
            }
            try
            {
                return name.Name;
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionWarn(ex, $"{operation} -> reading Name failed");
                return null;
            }
        }

        /// <summary>
        /// The method returns true only when the Value assignment completes. Only one COM error
        /// code is retried, and each attempt looks the name up again through Item. Any other COM
        /// error, a non-COM exception, or a missing name that fails with a different code returns
        /// false on the first attempt. Traced with maxRetries = 5 and the retried code on every
        /// attempt: attempts 1 to 4 each sleep 100 ms, attempt 5 logs the drop, and the loop ends
        /// returning false after about 400 ms. A maxRetries of 0 or 1 makes exactly one attempt,
        /// with no sleep.
        /// </summary>
        public bool SetNamedValueWithRetry(Workbook workbook, string namedRange, string value, int maxRetries = 5)
        {
            if (workbook == null)
            {
                throw new ArgumentNullException(nameof(workbook));
            }

            if (string.IsNullOrWhiteSpace(namedRange))
            {
                return false;
            }

            var isServerBusy = false;
            var valueChanged = false;
            var retryCounter = 0;
            do
            {
                try
                {
                    retryCounter += 1;
                    workbook.Names.Item(namedRange).Value = value;
                    isServerBusy = false;
                    valueChanged = true;
                }
                catch (COMException ex)
                {
                    // This is the only error code treated as retryable. Every other COM error ends
                    // the method on the first attempt.
                    if (ex.ErrorCode == -2146777998)
                    {
                        isServerBusy = true;
                        // The drop is logged once, on the last permitted attempt, because the loop
                        // condition below stops at the same count.
                        if (retryCounter >= maxRetries)
                        {
                            ExceptionUtils.LogExceptionError(ex, $"SetNamedValueWithRetry -> set value dropped after {retryCounter} retries -> name={namedRange}");
                        }
                    }
                    else
                    {
                        ExceptionUtils.LogExceptionWarn(ex, $"SetNamedValueWithRetry -> set value -> name={namedRange}, retry={retryCounter}");
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    ExceptionUtils.LogExceptionError(ex, $"SetNamedValueWithRetry general exception -> set value -> name={namedRange}");
                    return false;
                }

                // The sleep uses the same condition as the loop, so no pause is added after the
                // final attempt.
                if (isServerBusy && retryCounter < maxRetries)
                {
                    Thread.Sleep(100);
                }
                


            } while (isServerBusy && retryCounter < maxRetries);
            return valueChanged;
        }

        /// <summary>
        /// A blank name, a failed lookup or a failed delete all return false. A not-found failure
        /// is not logged, so deleting a name that is already gone is quiet. True comes only from
        /// SafeDelete succeeding.
        /// </summary>
        public bool TryDeleteName(Workbook workbook, string namedRange)
        {
            if (workbook == null)
            {
                throw new ArgumentNullException(nameof(workbook));
            }

            if (string.IsNullOrWhiteSpace(namedRange))
            {
                return false;
            }
            try
            {
                var name = workbook.Names.Item(namedRange);
                return SafeDelete(workbook, name);
            }
            catch (Exception ex)
            {
                if (!ex.IsNameNotFound())
                {
                    ExceptionUtils.LogExceptionError(ex, $"TryDeleteName -> Workbook -> name={namedRange}");
                }

                return false;
            }
        }

        /// <summary>
        /// True means Delete returned without an exception. A null Name returns false without
        /// logging, and a not-found failure during Delete returns false quietly.
        /// </summary>
        public bool SafeDelete(Workbook workbook, Name name)
        {
            if (workbook == null)
            {
                throw new ArgumentNullException(nameof(workbook));
            }
            if (name == null)
            {
                return false;
            }

            try
            {
                name.Delete();
            }
            catch (Exception ex)
            {
                if (!ex.IsNameNotFound())
                {
                    ExceptionUtils.LogExceptionError(ex, $"NameRangesManager->SafeDelete name={name.Name}");
                }
                return false;
            }

            return true;
        }

        /// <summary>
        /// Only the workbook is checked for null, and the result comes entirely from the TrySetName
        /// extension on the range. Any exception from that call is logged and returns false.
        /// </summary>
        public bool SetCellByNamedRange(Workbook workbook, Worksheet worksheet, string namedRange, Range range)
        {
            if (workbook == null)
            {
                throw new ArgumentNullException(nameof(workbook));
            }

            if (string.IsNullOrWhiteSpace(namedRange) || range == null)
            {
                return false;
            }

            try
            {
                return range.TrySetName(namedRange);
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, $"SetCellByNamedRange -> name={namedRange}");
                return false;
            }
        }

        /// <summary>
        /// Merges a set of references into the named range's existing reference, then writes the
        /// result back in R1C1 form. The steps are: read the current RefersTo (null if the name is
        /// absent), optionally strip undefined references for the given worksheet, combine with the
        /// new list, and write only if something remains. Any exception is logged, not thrown.
        /// </summary>
        public void AddOrCreateRangeToNamedRange(Workbook workbook, string namedRangeName,
            HashSet<string> refersToList, string worksheetName, bool cleanUndefinedRef = true)
        {
            if (workbook == null)
            {
                throw new ArgumentNullException(nameof(workbook));
            }

            if (string.IsNullOrWhiteSpace(namedRangeName) || refersToList.IsNullOrEmpty())
            {
                return;
            }
            try
            {
                // This stays null when the name does not exist yet, and the helpers below receive
                // that null as the starting reference.
                string nameRangeRefersTo = null;
                try
                {
                    var namedRange = workbook.Names.Item(namedRangeName);
                    nameRangeRefersTo = namedRange?.RefersTo?.ToString();
                }
                catch (Exception ex)
                {
                    if(!ex.IsNameNotFound())
                    {
                        ExceptionUtils.LogExceptionWarn(ex, $"AddOrCreateRangeToNamedRange -> get existing name=" + namedRangeName);
                    }
                }
               
                // Cleaning happens before merging, so only the existing reference is filtered and
                // the new entries from refersToList are added afterwards.
                if (cleanUndefinedRef)
                {
                    nameRangeRefersTo = NameRangeHelper.CleanRefersToFromUndefinedRef(nameRangeRefersTo, worksheetName);
                }

                nameRangeRefersTo = NameRangeHelper.CreateRefersToFromSeveralRefersTos(nameRangeRefersTo, refersToList);

                // An empty merge result ends the method without creating or changing the name.
                if (string.IsNullOrEmpty(nameRangeRefersTo))
                {
                    return;
                }
                // The boolean returned here is not checked. A failed write is known only from the
                // log entries that AddOrUpdateNamedRefersToR1C1 produces.
                AddOrUpdateNamedRefersToR1C1(workbook, namedRangeName, nameRangeRefersTo);
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, $"AddOrCreateRangeToNamedRange Failed! namedRange = {namedRangeName}");
            }
        }

        /// <summary>
        /// Two steps, in order: Add tries to create the name, and any failure there is only logged.
        /// Then Item looks the name up and RefersToR1C1 is assigned, which covers both a newly
        /// added name and one that already existed. The result is true only if that assignment
        /// succeeds.
        /// </summary>
        public bool AddOrUpdateNamedRefersToR1C1(Workbook workbook, string namedRange, object refersToR1C1)
        {
            if (workbook == null)
            {
                throw new ArgumentNullException(nameof(workbook));
            }

            if (string.IsNullOrWhiteSpace(namedRange))
            {
                return false;
            }
            try
            {
                try
                {
                    // RefersToR1C1 is the tenth parameter of Names.Add. The positional
                    // Type.Missing arguments leave every other parameter unset.
                    workbook.Names.Add(
                        namedRange,
                        Type.Missing,
                        Type.Missing,
                        Type.Missing,
                        Type.Missing,
                        Type.Missing,
                        Type.Missing,
                        Type.Missing,
                        Type.Missing,
                        RefersToR1C1: refersToR1C1,
                        Type.Missing
                    );
                }
                catch
                (Exception ex)
                {
                    if(!ex.IsNameNotFound())
                    {
                        ExceptionUtils.LogExceptionWarn(ex, $"AddOrUpdateNamedRefersToR1C1 -> Add failed for name={namedRange}");
                    }
                }

                try
                {
                    workbook.Names.Item(namedRange).RefersToR1C1 = refersToR1C1;
                }
                catch (Exception ex)
                {
                    ExceptionUtils.LogExceptionError(ex, $"AddOrUpdateNamedRefersToR1C1 -> set RefersToR1C1 failed for name={namedRange}");
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, $"NameRangesManager->AddOrUpdateNamedRefersToR1C1 name={namedRange}");
                return false;
            }
        }

        /// <summary>
        /// Same add-then-assign sequence as the R1C1 variant, but the reference is given in A1 form
        /// through RefersTo. After Add, the reference is assigned again through Item whether or not
        /// Add succeeded.
        /// </summary>
        public bool AddOrUpdateNamedRefersTo(Workbook workbook, string namedRange, object refersTo)
        {
            if (workbook == null)
            {
                throw new ArgumentNullException(nameof(workbook));
            }

            if (string.IsNullOrWhiteSpace(namedRange))
            {
                return false;
            }
            try
            {
                try
                {
                    workbook.Names.Add(
                        Name: namedRange,
                        RefersTo: refersTo,
                        Type.Missing,
                        Type.Missing,
                        Type.Missing,
                        Type.Missing,
                        Type.Missing,
                        Type.Missing,
                        Type.Missing,
                        Type.Missing,
                        Type.Missing
                    );
                }
                catch (Exception ex)
                {
                    if(!ex.IsNameNotFound())
                    {
                        ExceptionUtils.LogExceptionWarn(ex, $"AddOrUpdateNamedRefersTo -> Add failed for name={namedRange}");
                    }
                }

                try
                {
                    workbook.Names.Item(namedRange).RefersTo = refersTo;
                }
                catch (Exception ex)
                {
                    ExceptionUtils.LogExceptionError(ex, $"AddOrUpdateNamedRefersTo -> set RefersTo failed for name={namedRange}");
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, $"NameRangesManager->AddOrUpdateNamedRefersTo name={namedRange}");
                return false;
            }
        }

        /// <summary>
        /// First tries Add with the value as RefersTo; a non-null Name returned by Add means
        /// success. A null result or an exception falls back to SetNamedValueWithRetry, which
        /// succeeds only if the name already exists.
        /// </summary>
        public bool TryAddNamedValue(Workbook workbook, string name, string value)
        {
            if (workbook == null)
            {
                throw new ArgumentNullException(nameof(workbook));
            }

            if (string.IsNullOrWhiteSpace(name))
            {
                return false;
            }

            try
            {
                var addedName = workbook.Names.Add(
                    Name: name,
                    RefersTo: value,
                    Type.Missing,
                    Type.Missing,
                    Type.Missing,
                    Type.Missing,
                    Type.Missing,
                    Type.Missing,
                    Type.Missing,
                    Type.Missing,
                    Type.Missing);
                if (addedName != null)
                {
                    return true;
                }

                LogHelper.Warn($"TryAddNamedValue -> Add returned no Name for name={name}; falling back to value set");
            }
            catch (Exception ex)
            {
                if (!ex.IsNameNotFound())
                {
                    ExceptionUtils.LogExceptionWarn(ex, $"TryAddNamedValue -> Add failed for name={name}; falling back to value set");
                }
            }

            // With a limit of 2, the fallback makes at most two attempts and one 100 ms pause.
            return SetNamedValueWithRetry(workbook, name, value, 2);
        }

        /// <summary>
        /// Unlike TryAddNamedValue, this always writes the value through SetNamedValueWithRetry
        /// after Add, even when Add succeeded. That write uses the default limit of five attempts,
        /// and its outcome alone decides the result.
        /// </summary>
        public bool AddOrUpdateNamedValue(Workbook workbook, string name, string value)
        {
            if (workbook == null)
            {
                throw new ArgumentNullException(nameof(workbook));
            }

            if (string.IsNullOrWhiteSpace(name))
            {
                return false;
            }
            try
            {
                try
                {
                    workbook.Names.Add(
                        Name: name,
                        RefersTo: value,
                        Type.Missing,
                        Type.Missing,
                        Type.Missing,
                        Type.Missing,
                        Type.Missing,
                        Type.Missing,
                        Type.Missing,
                        Type.Missing,
                        Type.Missing
                    );
                }
                catch (Exception ex)
                {
                    if(!ex.IsNameNotFound())
                    {
                        ExceptionUtils.LogExceptionWarn(ex, $"AddOrUpdateNamedValue -> Add failed for name={name}");
                    }
                }

                return SetNamedValueWithRetry(workbook, name, value);
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, $"NameRangesManager->AddOrUpdateNamedValue name={name}");
                return false;
            }
        }
    }
}
