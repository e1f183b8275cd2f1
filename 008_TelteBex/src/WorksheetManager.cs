/*
 * Copies a worksheet into a workbook after a given sheet, finds the copy, renames it and sets its
 * visibility. It then optionally deletes sheet-scoped names on the copy that repeat workbook-level
 * names, and finally passes the copy to the injected name manager to sync its names. Excel alerts
 * are switched off during the copy, and a very-hidden source is made plain hidden for it; both are
 * put back in a finally block. The copy is found by comparing the sheet set before and after, with
 * a position-based fallback.
 */
using DotNetUtils;
using ExcelExtensions;
using Excel = Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Interfaces.WorksheetManager;

namespace TelteBex
{
    /// <summary>
    /// Clones worksheets and keeps the workbook's names in sync with the cloned sheet.
    /// </summary>
    public class WorksheetManager : IWorksheetManager
    {
        private readonly INameRangesManager _nameRangesManager;

        public WorksheetManager(INameRangesManager nameRangesManager)
        {
            // A null manager fails at construction, so CloneWorksheet can call SyncWorksheetNames
            // without a check.
            _nameRangesManager = nameRangesManager ?? throw new ArgumentNullException(nameof(nameRangesManager));
        }

        /// <summary>
        /// Clones a worksheet
        /// </summary>
        /// <param name="workbook">The workbook to add the cloned sheet to</param>
        /// <param name="sheetToCopy">The sheet to clone</param>
        /// <param name="newName">The name of the cloned sheet</param>
        /// <param name="insertAfter">The sheet to insert the clone after</param>
        /// <param name="visible">To clone the sheet to be visible or not</param>
        /// <param name="stripDuplicateSheetScopedNames">To remove sheet-scoped names of the clone that duplicate workbook-level names</param>
        public Excel._Worksheet CloneWorksheet(
            Excel.Workbook workbook,
            Excel._Worksheet sheetToCopy,
            Excel._Worksheet insertAfter,
            string newName,
            bool visible,
            bool stripDuplicateSheetScopedNames)
        {
            if (workbook == null)
            {
                throw new ArgumentNullException(nameof(workbook));
            }

            if (sheetToCopy == null)
            {
                throw new ArgumentNullException(nameof(sheetToCopy));
            }

            if (insertAfter == null)
            {
                throw new ArgumentNullException(nameof(insertAfter));
            }

            if (string.IsNullOrWhiteSpace(newName))
            {
                throw new ArgumentNullException(nameof(newName));
            }

            // The index is read before the copy because the copy lands at insertIndex + 1. For
            // example, with insertAfter at index 3, the fallback reads sheet 4.
            int insertIndex = insertAfter.Index;
            LogHelper.Info($"WorksheetManager.CloneWorksheet: copying '{sheetToCopy.Name}' (index={sheetToCopy.Index}) after '{insertAfter.Name}' (index={insertIndex}) as '{newName}'");

            // Snapshot of the sheets present before the copy; after the copy, the first sheet not
            // in this set is taken as the clone.
            var existing = new HashSet<Excel._Worksheet>();
            foreach (Excel._Worksheet sheet in workbook.Worksheets)
            {
                existing.Add(sheet);
            }

            // Suppress Excel's alerts (such as the name-conflict prompt) while the sheet is copied.
            Excel.Application app = workbook.Application;
            if (app == null)
            {
                LogHelper.Warn("WorksheetManager.CloneWorksheet: Application unavailable; cannot suppress the name-conflict prompt during copy");
            }

            bool? originalAlerts = app.SafeGetAlerts();
            bool alertsChanged = false;
            // Alerts are turned off only when the current setting could be read, so the finally
            // block restores exactly the value that was read. A null read leaves alerts as they
            // were.
            if (originalAlerts != null)
            {
                app.SafeSetAlerts(false);
                alertsChanged = true;
            }

            bool sourceWasVeryHidden = sheetToCopy.Visible == Excel.XlSheetVisibility.xlSheetVeryHidden;
            try
            {
                // The source is lowered to plain hidden only for the copy. The finally block sets
                // it back to very hidden even when Copy throws.
                if (sourceWasVeryHidden)
                {
                    sheetToCopy.Visible = Excel.XlSheetVisibility.xlSheetHidden;
                }
                sheetToCopy.Copy(Type.Missing, insertAfter);
            }
            finally
            {
                if (sourceWasVeryHidden)
                {
                    try
                    {
                        sheetToCopy.Visible = Excel.XlSheetVisibility.xlSheetVeryHidden;
                    }
                    catch (Exception ex)
                    {
                        // A failed restore is only logged, so the alerts restore below still runs
                        // and any exception from Copy still propagates.
                        ExceptionUtils.LogExceptionWarn(ex, "CloneWorksheet -> failed to restore source sheet visibility");
                    }
                }
                if (alertsChanged)
                {
                    app.SafeSetAlerts(originalAlerts.Value);
                }
            }

            Excel._Worksheet newSheet = null;
            foreach (Excel._Worksheet sheet in workbook.Worksheets)
            {
                if (!existing.Contains(sheet))
                {
                    newSheet = sheet;
                    LogHelper.Info($"WorksheetManager.CloneWorksheet: new sheet candidate index={sheet.Index}, name={sheet.Name}");
                    break;
                }
            }

            existing.Clear();

            if (newSheet == null)
            {
                // Fallback when the new sheet could not be found by diffing: take the sheet right after the insertion point.
                LogHelper.Warn($"WorksheetManager.CloneWorksheet: fallback to index-based discovery at {insertIndex + 1}");
                // Relies on the copy sitting directly after insertAfter, as requested by the Copy
                // call above.
                newSheet = (Excel._Worksheet)workbook.Worksheets[insertIndex + 1];
            }

            // The copy is renamed only after it has been found, since Excel gives it its own
            // default name during the copy.
            newSheet.Name = newName;
            // Passing visible as false always yields plain hidden, never very hidden, whatever the
            // source was.
            newSheet.Visible = visible ? Excel.XlSheetVisibility.xlSheetVisible : Excel.XlSheetVisibility.xlSheetHidden;

            if (stripDuplicateSheetScopedNames)
            {
                RemoveDuplicateSheetScopedNames(workbook, newSheet);
            }

            // Sync runs last, so it sees the final sheet name and only the names left after
            // stripping.
            _nameRangesManager.SyncWorksheetNames(workbook, newSheet);

            return newSheet;
        }

        // Removes the cloned sheet's sheet-scoped names that duplicate workbook-level names.
        private void RemoveDuplicateSheetScopedNames(Excel.Workbook workbook, Excel._Worksheet clonedSheet)
        {
            try
            {
                var workbookLevelNames = new List<string>();
                // Keyed case-insensitively by local name, keeping the first Name found for each
                // local name.
                var sheetLocalNames = new Dictionary<string, Excel.Name>(StringComparer.OrdinalIgnoreCase);

                foreach (Excel.Name excelName in workbook.Names)
                {
                    // Each name is read inside its own try, so one unreadable name does not stop
                    // the scan.
                    try
                    {
                        // Names whose Parent is the cloned sheet are scoped to the clone. Names
                        // whose Parent is not a worksheet at all are workbook-level. Names scoped
                        // to other sheets are ignored.
                        if (excelName?.Parent is Excel._Worksheet nameSheet && ReferenceEquals(nameSheet, clonedSheet))
                        {
                            // Excel reports sheet-scoped names qualified by the sheet, so
                            // "Sheet2!Total" is reduced to "Total" before matching.
                            string localName = LocalName(excelName.Name);
                            if (!string.IsNullOrWhiteSpace(localName) && !sheetLocalNames.ContainsKey(localName))
                            {
                                sheetLocalNames[localName] = excelName;
                            }
                        }
                        else if (!(excelName?.Parent is Excel._Worksheet))
                        {
                            workbookLevelNames.Add(excelName?.Name);
                        }
                    }
                    catch
                    {
                        // skip unreadable names
                    }
                }

                // The matching rule lives in ClonedSheetNameCleaner. Each returned name is looked
                // up in sheetLocalNames and deleted there.
                var duplicates = ClonedSheetNameCleaner.GetDuplicateSheetScopedNames(workbookLevelNames, sheetLocalNames.Keys);
                foreach (string duplicate in duplicates)
                {
                    try
                    {
                        // A failed delete is logged per name, and the remaining duplicates are
                        // still processed.
                        sheetLocalNames[duplicate].Delete();
                    }
                    catch (Exception ex)
                    {
                        ExceptionUtils.LogExceptionWarn(ex, "CloneWorksheet -> failed to delete duplicate sheet-scoped name=" + duplicate);
                    }
                }

                LogHelper.Info($"WorksheetManager.CloneWorksheet: stripped {duplicates.Count} duplicate sheet-scoped names from '{clonedSheet.Name}'");
            }
            catch (Exception ex)
            {
                // Any failure here is only logged, so CloneWorksheet still goes on to sync names
                // and return the new sheet.
                ExceptionUtils.LogExceptionWarn(ex, "CloneWorksheet -> RemoveDuplicateSheetScopedNames failed for sheet=" + clonedSheet?.Name);
            }
        }

        private static string LocalName(string qualifiedName)
        {
            if (string.IsNullOrEmpty(qualifiedName))
            {
                return qualifiedName;
            }
            // The last '!' separates the local part: "Sheet2!Total" gives "Total". A name without
            // '!' is returned whole, and null or empty input is returned unchanged.
            int bangIndex = qualifiedName.LastIndexOf('!');
            return bangIndex < 0 ? qualifiedName : qualifiedName.Substring(bangIndex + 1);
        }
    }
}
