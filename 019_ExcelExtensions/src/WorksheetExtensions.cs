using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using ExcelExtensions;
using DotNetUtils;
using Exception = System.Exception;

namespace ExcelExtensions
{
    public static class WorksheetExtensions
    {
        #region Group Actions
        /// <summary>
        /// Groups the specified range of columns in the worksheet.
        /// </summary>
        /// <param name="worksheet">The worksheet containing the columns to be grouped.</param>
        /// <param name="startColumn">The index of the first column to be grouped.</param>
        /// <param name="endColumn">The index of the last column to be grouped.</param>
        /// <param name="isHidden">Specifies whether the grouped columns should be hidden.</param>
        /// <returns>True if the columns were successfully grouped; otherwise, false.</returns>
        public static bool GroupColumns(this Microsoft.Office.Interop.Excel._Worksheet worksheet, int startColumn, int endColumn, bool isHidden)
        {
            // Both bounds are 1-based, and the end must be strictly after the start. A single
            // column, such as 3 to 3, is rejected and logged rather than grouped.
            if (startColumn < 1 || endColumn < 1 || endColumn <= startColumn)
            {
                LogHelper.Error(
                    $"{nameof(GroupColumns)} - invalid parameters for worksheet = {worksheet.Name}. startColumn = {startColumn}, endColumn = {endColumn}");
                return false;
            }

            try
            {
                // Only row 1 cells are used to build the range. Grouping and hiding below go
                // through columns, so the row picked does not limit the result to one row.
                var range = worksheet.Range[worksheet.Cells[1, startColumn], worksheet.Cells[1, endColumn]] as Microsoft.Office.Interop.Excel.Range;
                if (range == null)
                {
                    return false;
                }

                // A null result from Group is treated as failure. In that case the hidden state is
                // left untouched.
                if (range.Group() == null)
                {
                    return false;
                }

                // Hiding applies to the whole columns, not just the row 1 cells. Passing false
                // unhides columns that were hidden before the call.
                range.EntireColumn.Hidden = isHidden;
            }
            catch (Exception ex)
            {
                ex.LogExceptionError("GroupColumns  - Failed!");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Ungroups columns in the specified range of a worksheet.
        /// </summary>
        /// <param name="worksheet">The worksheet containing the range.</param>
        /// <param name="startColumn">The starting column of the range (1-based index).</param>
        /// <param name="endColumn">The ending column of the range (1-based index).</param>
        /// <returns>True if columns are successfully ungrouped; otherwise, false.</returns>
        public static bool UngroupColumns(this Microsoft.Office.Interop.Excel._Worksheet worksheet, int startColumn,
            int endColumn)
        {
            // Uses the same bounds rule as GroupColumns, so a single column is rejected here too.
            // The log text reuses the GroupColumns name.
            if (startColumn < 1 || endColumn < 1 || endColumn <= startColumn)
            {
                LogHelper.Error(
                    $"{nameof(GroupColumns)} - invalid parameters for worksheet = {worksheet.Name}. startColumn = {startColumn}, endColumn = {endColumn}");
                return false;
            }

            try
            {
                var range = worksheet.Range[worksheet.Cells[1, startColumn], worksheet.Cells[1, endColumn]] as Microsoft.Office.Interop.Excel.Range;
                if (range == null)
                {
                    return false;
                }

                // Returns false when no column in the span has an outline level above 1. Callers
                // therefore cannot tell "nothing to ungroup" apart from a failure.
                if (!IsAnyColumnGrouped(worksheet: worksheet, startColumnIndex: startColumn, endColumnIndex: endColumn))
                {
                    return false;
                }

                // Ungroup runs once over the whole span, even if only some of its columns are
                // grouped.
                range.Ungroup();
            }
            catch (Exception ex)
            {
                ex.LogExceptionError($"{nameof(UngroupColumns)} for worksheet = {worksheet.Name}, startColumn = {startColumn}, endColumn = {endColumn} - Failed!");
                return false;
            }

            return true;
        }

        #endregion

        /// <summary>
        /// Checks if all columns in a specified range of a worksheet are grouped.
        /// </summary>
        /// <param name="worksheet">The worksheet to check the columns in.</param>
        /// <param name="startColumnIndex">The index of the first column in the range.</param>
        /// <param name="endColumnIndex">The index of the last column in the range.</param>
        /// <returns>True if all columns in the range are grouped, false otherwise.</returns>
        public static bool AreColumnsGrouped(this Microsoft.Office.Interop.Excel._Worksheet worksheet, int startColumnIndex, int endColumnIndex,
            bool? hidden = null)
        {
            // If start is greater than end, the loop never runs and the method returns true.
            for (int i = startColumnIndex; i <= endColumnIndex; i++)
            {
                // When hidden is given, a grouped column whose hidden state differs counts as not
                // grouped. That makes the whole result false.
                if (!IsColumnGrouped(worksheet: worksheet, columnIndex: i, hidden: hidden))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Checks if any column in a specified range of a worksheet is grouped.
        /// </summary>
        /// <param name="worksheet">The worksheet to check the columns in.</param>
        /// <param name="startColumnIndex">The index of the first column in the range.</param>
        /// <param name="endColumnIndex">The index of the last column in the range.</param>
        /// <returns>True if any column in the range is grouped, false otherwise.</returns>
        public static bool IsAnyColumnGrouped(this Microsoft.Office.Interop.Excel._Worksheet worksheet, int startColumnIndex, int endColumnIndex)
        {
            // If start is greater than end, the method returns false. Unlike AreColumnsGrouped,
            // the hidden state is ignored here.
            for (int i = startColumnIndex; i <= endColumnIndex; i++)
            {
                if (IsColumnGrouped(worksheet: worksheet, columnIndex: i))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Checks if a column in a worksheet is grouped.
        /// </summary>
        /// <param name="worksheet">The worksheet containing the column.</param>
        /// <param name="columnIndex">The index of the column to check for grouping.</param>
        /// <returns>True if the column is grouped, false otherwise.</returns>
        public static bool IsColumnGrouped(this Microsoft.Office.Interop.Excel._Worksheet worksheet, int columnIndex, bool? hidden = null)
        {
            // Negative indexes return false without touching the sheet. Zero is not filtered here.
            if (columnIndex < 0)
            {
                return false;
            }

            Microsoft.Office.Interop.Excel.Range column = worksheet.Cells.Columns[columnIndex] as Microsoft.Office.Interop.Excel.Range;

            // Outline level 1 is the base level of an ungrouped column. Any level above it means
            // the column sits inside at least one group.
            bool isColumnGrouped = column != null && column.OutlineLevel > 1;
            // The hidden check is applied only when the caller passes a value. With null, any
            // grouped column matches whatever its visibility.
            return hidden.HasValue ? isColumnGrouped && column.Hidden == hidden : isColumnGrouped;
        }

        public static Microsoft.Office.Interop.Excel.Shape TryGetShape(this Microsoft.Office.Interop.Excel._Worksheet ws, string shapeName)
        {
            try
            {
                // A missing name makes the Shapes lookup throw. That exception is logged and
                // turned into null, so null means "not found or failed".
                return ws.Shapes.Item(shapeName);
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, nameof(TryGetShape));
            }

            return null;
        }

        public static List<Microsoft.Office.Interop.Excel.Shape> TryGetShapes(this Microsoft.Office.Interop.Excel._Worksheet ws, List<string> shapeNames, bool contains = false)
        {
            var result = new List<Microsoft.Office.Interop.Excel.Shape>();
            try
            {
                // An empty name list returns an empty list before the sheet's shapes are
                // enumerated.
                if (!shapeNames.Any())
                {
                    return result;
                }

                // If any shape access throws partway through, the shapes matched so far are still
                // returned.
                foreach (Microsoft.Office.Interop.Excel.Shape shape in ws.Shapes)
                {
                    // Blank entries in the name list are ignored in both modes. With contains, the
                    // match is a case-sensitive substring test on the shape name.
                    if (contains && shapeNames.Any(sn => !sn.IsNullOrWhiteSpace() && shape.Name.Contains(sn)))
                    {
                        result.Add(shape);
                        // Skips the exact-match test, so a shape is added at most once even when
                        // it also matches exactly.
                        continue;
                    }
                    
                    // Exact matching always runs, so contains mode also keeps shapes whose name
                    // equals an entry.
                    if (shapeNames.Any(sn => !sn.IsNullOrWhiteSpace() && shape.Name == sn))
                    {
                        result.Add(shape);
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are logged under the TryGetShape name.
                ExceptionUtils.LogExceptionError(ex, nameof(TryGetShape));
            }

            return result;
        }

        public static int TryGetShapesCount(this Microsoft.Office.Interop.Excel._Worksheet ws, List<string> shapeNames, bool contains = false)
        {
            return ws.TryGetShapes(shapeNames, contains).Count;
        }

        /// <summary>With throwExceptionOnDuplicatedNames, two matched shapes of one name throw instead of being counted.</summary>
        public static int TryGetShapesCount(this Microsoft.Office.Interop.Excel._Worksheet ws, List<string> shapeNames, bool contains, bool throwExceptionOnDuplicatedNames)
        {
            var shapes = ws.TryGetShapes(shapeNames, contains);
            if (throwExceptionOnDuplicatedNames)
            {
                var duplicate = shapes.GroupBy(s => s.Name).FirstOrDefault(g => g.Count() > 1);
                if (duplicate != null)
                    throw new System.InvalidOperationException($"Two shapes are named '{duplicate.Key}' on sheet '{ws.Name}'.");
            }
            return shapes.Count;
        }

        public static bool TryDeleteShapes(this Microsoft.Office.Interop.Excel._Worksheet ws, List<string> shapeNames, ProtectionHelper protectionHelper, bool contains = false)
        {
            try
            {
                var shapes = ws.TryGetShapes(shapeNames, contains);
                // Returns false when nothing matches. In that case protection is not touched at
                // all.
                if (shapes.IsNullOrEmpty())
                {
                    return false;
                }

                // Unprotection happens only once there is something to delete. The sheet is not
                // protected again here, so restoring it is left to the caller.
                protectionHelper.TryUnprotect();

                foreach (Microsoft.Office.Interop.Excel.Shape shape in shapes)
                {
                    // If one delete throws, the shapes after it are not deleted and the method
                    // returns false.
                    shape.Delete();
                }
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, nameof(TryDeleteShapes));
                return false;
            }

            return true;
        }

        /// <summary>
        /// Determines whether the specified Excel worksheet is password protected.
        /// </summary>
        /// <param name="worksheet">The worksheet to check.</param>
        /// <returns>True if the worksheet is password protected; otherwise, false.</returns>
        public static bool IsPasswordProtected(this Microsoft.Office.Interop.Excel._Worksheet worksheet)
        {
            bool isPasswordProtected = false;
            ProtectionSettings settings = worksheet.TryGetIsProtected() ? worksheet.TryGetProtectionSettings() : null;

            try
            {
                // Try to unprotect the worksheet without providing a password
                worksheet.Unprotect("");
                // The sheet had no password, so its earlier protection is put back
                if (settings != null)
                {
                    worksheet.TrySafeProtect(settings);
                }
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                // If the worksheet is protected with a password, an exception will be thrown
                isPasswordProtected = true;
            }

            return isPasswordProtected;
        }

        public static bool IsHidden(this Microsoft.Office.Interop.Excel.Worksheet worksheet)
        {
            try
            {
                // Both the value 0 and very hidden count as hidden.
                return (int)worksheet.Visible == 0 ||
                       worksheet.Visible == Microsoft.Office.Interop.Excel.XlSheetVisibility.xlSheetVeryHidden;
            }
            catch
            {
                // Any failure while reading visibility is reported as not hidden.
                return false;
            }
        }

        /// <summary>
        /// Creates a range object from the specified worksheet.
        /// </summary>
        /// <param name="sh">The worksheet.</param>
        /// <param name="startRow">The start row of the range.</param>
        /// <param name="startColumn">The start column of the range.</param>
        /// <param name="endRow">The end row of the range.</param>
        /// <param name="endColumn">The end column of the range.</param>
        /// <returns>The created range object or null if any of the parameters are invalid.</returns>
        public static Microsoft.Office.Interop.Excel.Range TryCreateRange(this Microsoft.Office.Interop.Excel._Worksheet sh,
            int startRow, int startColumn,
            int endRow, int endColumn)
        {
            try
            {
                // Checks follow 1-based indexing. Start and end may be equal, so a single cell
                // such as (2,3,2,3) is allowed.
                if (startRow <= 0 || startColumn <= 0)
                {
                    return null;
                }

                if (endRow <= 0 || endColumn <= 0)
                {
                    return null;
                }

                // Reversed bounds give null rather than a range normalised from the corners.
                if (endRow < startRow || endColumn < startColumn)
                {
                    return null;
                }

                // Indexes beyond the sheet's size throw inside the try. The error is logged and
                // null is returned.
                return sh.Range[sh.Cells[startRow, startColumn], sh.Cells[endRow, endColumn]];
            }
            catch (Exception ex)
            {
                ex.LogExceptionError(nameof(TryCreateRange));
            }

            return null;
        }

        /// <summary>
        /// Tries to create an Excel range from the specified address.
        /// </summary>
        /// <param name="sh">The Excel worksheet.</param>
        /// <param name="address">The address of the range in the format "StartAddress:EndAddress".</param>
        /// <returns>The Excel range if the address is valid and the range is successfully created, otherwise null.</returns>
        public static Microsoft.Office.Interop.Excel.Range TryCreateRangeFromAddress(this Microsoft.Office.Interop.Excel._Worksheet sh, string address)
        {
            try
            {
                // Split the address by ':' to get the start and end addresses
                string[] addresses = address.Split(':');

                // If we have 2 addresses, create a range from the start and end addresses
                if (addresses.Length == 2)
                {
                    // Each part goes to Range separately, so "A1:C5" builds the range from corners
                    // A1 and C5.
                    return sh.Range[addresses[0], addresses[1]];
                }
                // If we have only one address, create a range from that address
                else if (addresses.Length == 1)
                {
                    // With no colon, the text is passed to Range as is, so a defined name is also
                    // accepted here.
                    return sh.Range[addresses[0]];
                }
            }
            catch (Exception ex)
            {
                ex.LogExceptionError(nameof(TryCreateRangeFromAddress));
            }

            // If any exception occurred or the addresses are invalid, return null
            return null;
        }

        public static Microsoft.Office.Interop.Excel.Protection TryGetProtection(this Microsoft.Office.Interop.Excel._Worksheet sh)
        {
            try
            {
                // Reading the Protection object is wrapped so that a failure gives null instead of
                // an exception.
                return sh.Protection;
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, nameof(TryGetProtection));
            }
            return null;
        }

        public static ProtectionSettings TryGetProtectionSettings(this Microsoft.Office.Interop.Excel._Worksheet sh)
        {
            try
            {
                // Takes a snapshot of the current protection flags so that TrySafeProtect can
                // reapply them later. If any property read throws, the whole snapshot is null.
                return new ProtectionSettings()
                {
                    Protection = sh.TryGetProtection(),
                    ProtectionMode = sh.ProtectionMode,
                    ProtectContents = sh.ProtectContents,
                    ProtectDrawingObjects = sh.ProtectDrawingObjects,
                    ProtectScenarios = sh.ProtectScenarios
                };


            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, nameof(TryGetProtectionSettings));
            }
            return null;
        }

        public static void TrySafeProtect(this Microsoft.Office.Interop.Excel._Worksheet sh, ProtectionSettings settings)
        {
            try
            {
                // Always protects without a password. When the settings came from
                // TryGetProtectionSettings and Protection was null, this throws and is only
                // logged.
                sh.Protect(
                    Password: null,
                    DrawingObjects: settings.ProtectDrawingObjects,
                    Contents: settings.ProtectContents,
                    Scenarios: settings.ProtectScenarios,
                    UserInterfaceOnly: settings.ProtectionMode,
                    AllowFormattingCells: settings.Protection.AllowFormattingCells,
                    AllowFormattingColumns: settings.Protection.AllowFormattingColumns,
                    AllowFormattingRows: settings.Protection.AllowFormattingRows,
                    AllowInsertingColumns: settings.Protection.AllowInsertingColumns,
                    AllowInsertingRows: settings.Protection.AllowInsertingRows,
                    AllowInsertingHyperlinks: settings.Protection.AllowInsertingHyperlinks,
                    AllowDeletingColumns: settings.Protection.AllowDeletingColumns,
                    AllowDeletingRows: settings.Protection.AllowDeletingRows,
                    AllowSorting: settings.Protection.AllowSorting,
                    AllowFiltering: settings.Protection.AllowFiltering,
                    AllowUsingPivotTables: settings.Protection.AllowUsingPivotTables);
            }
            catch (Exception ex)
            {
                // Failures are logged under a name that differs from this method's name.
                ExceptionUtils.LogExceptionError(ex, "TrySetProtectionSettings");
            }
        }

        /// <summary>
        /// Tries to refresh the pivot tables whose source matches the specified include name and not the exclude name in the given worksheet.
        /// </summary>
        /// <param name="sh">The worksheet.</param>
        /// <param name="includeName">The text the pivot source must contain to be refreshed.</param>
        /// <param name="excludeName">The text that excludes a pivot source from being refreshed.</param>
        /// <param name="progressTick">The progress tick delegate to report progress.</param>
        /// <param name="cts">The cancellation token.</param>
        public static void TryRefreshPivotsByListName(this Microsoft.Office.Interop.Excel._Worksheet sh, string includeName, string excludeName, CommonExcelObjects.ProgressTick progressTick, CancellationToken cts)
        {
            // Counts every pivot visited, including skipped and failed ones. The index passed to
            // progressTick is the pivot's position on the sheet, not the number refreshed.
            int i = 0;

            foreach (Microsoft.Office.Interop.Excel.PivotTable pt in sh.PivotTables())
            {
                string trace = String.Empty;

                try
                {
                    // Cancellation is checked once per pivot, before any work on it. A refresh
                    // that has already started is not interrupted.
                    if (cts.IsCancellationRequested)
                    {
                        return;
                    }

                    string name = pt.Name;
                    var source = pt.SourceData;

                    // Pivots whose source is not an address string are skipped and logged. Only
                    // string sources can be name-matched.
                    if (source == null || !(pt.SourceData is string))
                    {
                        LogHelper.Info($"Skip pivot refresh -> sheet={sh.Name} source={source} name={name}");
                        continue;
                    }

                    trace = source.ToString();

                    // The exclude test runs first, so a source containing both texts is not
                    // refreshed. The test ignores case.
                    if (trace.ContainsNoCase(excludeName))
                    {
                        continue;
                    }

                    // A pivot matching neither text is passed over silently.
                    if (trace.ContainsNoCase(includeName))
                    {
                        LogHelper.Info($"Refreshing Pivot -> sheet={sh.Name} source={trace} name={name}");

                        pt.RefreshTable();
                        // Progress is reported only after a refresh succeeds. A failed refresh
                        // skips the tick but still advances the index.
                        progressTick?.Invoke(name, i);
                    }
                }
                catch (Exception ex)
                {
                    // One failing pivot is logged with its source text, and the loop moves on to
                    // the next pivot.
                    ex.LogExceptionError($"{nameof(TryRefreshPivotsByListName)} innerloop={trace}");
                }
                finally
                {
                    // Runs on continue and on exceptions as well, which keeps the index equal to
                    // the pivot's position.
                    i++;
                }
            }
        }

        /// <summary>
        /// Tries to refresh all the pivot tables within a given Excel worksheet.
        /// </summary>
        /// <param name="sh">The Excel worksheet containing the pivot tables.</param>
        public static void TryRefreshPivots(this Microsoft.Office.Interop.Excel._Worksheet sh)
        {
            foreach (Microsoft.Office.Interop.Excel.PivotTable pt in sh.PivotTables())
            {
                string trace = String.Empty;

                try
                {
                    // Non-string sources are skipped without a log. The other pivots are still
                    // refreshed.
                    if (pt.SourceData == null || !(pt.SourceData is string))
                    {
                        continue;
                    }

                    trace = pt.SourceData.ToString();

                    LogHelper.Info($"Refreshing Pivot name source={trace} name={pt.Name}");

                    pt.RefreshTable();
                }
                catch (Exception ex)
                {
                    // Each pivot's failure is logged separately and does not stop the loop.
                    ex.LogExceptionError($"{nameof(TryRefreshPivots)} innerloop={trace}");
                }
            }
        }

        /// <summary>
        /// Adds the specified range as a defined name in the worksheet.
        /// </summary>
        /// <param name="sh">The worksheet.</param>
        /// <param name="namedRange">The name to be assigned to the range.</param>
        /// <param name="range">The range to be assigned as a name.</param>
        /// <returns>True if the range was successfully assigned as a name; otherwise, false.</returns>
        public static bool SetCellByNamedRange(this Microsoft.Office.Interop.Excel._Worksheet sh, string namedRange,
            Microsoft.Office.Interop.Excel.Range range)
        {
            try
            {
                // The name is added to this sheet's Names collection. An invalid or clashing name
                // throws, which is logged and gives false.
                sh.Names.Add(namedRange, range);

                return true;
            }
            catch (Exception ex)
            {
                ex.LogExceptionError($"{nameof(SetCellByNamedRange)} name={namedRange}");
            }

            return false;
        }

        /// <summary>
        /// Retrieves a range from a worksheet based on the specified address or name.
        /// </summary>
        /// <param name="sh">The worksheet.</param>
        /// <param name="addressOrName">The address or name of the range.</param>
        /// <returns>The range which address or name match the <paramref name="addressOrName"/>; otherwise, null</returns>
        public static Microsoft.Office.Interop.Excel.Range GetRange(this Microsoft.Office.Interop.Excel._Worksheet sh, string addressOrName)
        {
            try
            {
                // Range accepts both an address and a defined name. An unknown value throws and is
                // logged only as a warning.
                Microsoft.Office.Interop.Excel.Range range = sh.Range[addressOrName];
                return range;
            }
            catch (Exception ex)
            {
                ex.LogExceptionWarn("GetRange -> " + addressOrName);
            }
            return null;
        }

        /// <summary>
        /// Retrieves a range from a worksheet based on the specified named range.
        /// </summary>
        /// <param name="sh">The worksheet.</param>
        /// <param name="namedRange">The name of the named range.</param>
        /// <returns>The range object representing the named range, or null if an exception occurs.</returns>
        public static Microsoft.Office.Interop.Excel.Range GetCellByNamedRange(this Microsoft.Office.Interop.Excel._Worksheet sh, string namedRange)
        {
            try
            {
                // Throws when the name is missing or does not refer to a range, for example a
                // constant. Both cases give null.
                Microsoft.Office.Interop.Excel.Range range = sh.Names.Item(namedRange).RefersToRange;

                return range;
            }
            catch (Exception ex)
            {
                ex.LogExceptionError($"Worksheet->{nameof(GetCellByNamedRange)} name={namedRange}");
            }
            return null;
        }

        /// <summary>
        /// Gets the index of the next empty row in a worksheet.
        /// </summary>
        /// <param name="sh">The worksheet.</param>
        /// <returns>The index of the first row from row 2 whose cell in column A is empty.</returns>
        public static int GetNextEmptyRowIndex(this Microsoft.Office.Interop.Excel._Worksheet sh)
        {
            // Start from row 2
            int i = 2;
            // There is no upper bound. The loop stops only at an empty cell in column A.
            while (true)
            {
                var cell = sh.Range["A" + i.ToString()];

                // Row 1 is never checked, so a sheet with only a header returns 2.
                if (cell.Value == null)
                {
                    return i;
                }

                // Cells holding only spaces count as empty too. For example, if A2 to A4 are
                // filled and A5 is " ", the result is 5.
                if (string.IsNullOrWhiteSpace(cell.Value.ToString()))
                {
                    return i;
                }

                i++;
            }
        }

        /// <summary>
        /// Activates the specified Excel worksheet safely.
        /// </summary>
        /// <param name="sh">The worksheet.</param>
        public static void SafeActivate(this Microsoft.Office.Interop.Excel._Worksheet sh)
        {
            LogHelper.Info("Safe activate sheet");
            try
            {
                sh.Activate();
            }
            catch (Exception exception)
            {
                exception.LogExceptionWarn(nameof(SafeActivate));
            }
        }
        /// <summary>
        /// Safely selects the specified sheet.
        /// </summary>
        /// <param name="sh">The sheet to select.</param>
        public static void SafeSelect(this Microsoft.Office.Interop.Excel._Worksheet sh)
        {
            LogHelper.Info("Safe select sheet");

            try
            {
                sh.Select();
            }
            catch (Exception exception)
            {
                exception.LogExceptionWarn(nameof(SafeSelect));
            }
        }

        /// <summary>
        /// Safely protects a worksheet in an Excel workbook.
        /// </summary>
        /// <param name="sh">The worksheet.</param>
        public static void SafeProtect(this Microsoft.Office.Interop.Excel._Worksheet sh)
        {
            LogHelper.Info("Protect file");

            try
            {
                // Protects with no password and default options. Any earlier Allow settings are
                // not kept.
                sh.Protect();
            }
            catch (Exception exception)
            {
                exception.LogExceptionWarn("Protect");
            }
        }
        /// <summary>
        /// Safely unprotects the specified Excel worksheet.
        /// </summary>
        /// <param name="sh">The worksheet.</param>
        public static void SafeUnProtect(this Microsoft.Office.Interop.Excel._Worksheet sh)
        {
            LogHelper.Info("Unprotect file");

            try
            {
                // Without a password, this fails on password-protected sheets. The failure is
                // logged as a warning only.
                sh.Unprotect();
            }
            catch (Exception exception)
            {
                exception.LogExceptionWarn("Unprotect");
            }
        }

        /// <summary>
        /// Returns an Excel formula that references a specified address in the given worksheet.
        /// </summary>
        /// <param name="sh">The worksheet containing the referenced cell.</param>
        /// <param name="address">The address of the referenced cell.</param>
        public static string SheetReferenceAddress(this Microsoft.Office.Interop.Excel._Worksheet sh,
            string address)
        {
            // Single quotes in the sheet name are doubled inside the quoted name. For example,
            // sheet Q1's with address A1 gives ='Q1''s'!A1.
            return "='" + sh.Name.Replace("'", "''") + "'!" + address;
        }

        public static void DeleteRowsAfter(this Microsoft.Office.Interop.Excel.Worksheet  ws, int index)
        {
            // Deletes from the row after index down to the last row of the sheet. With index 10,
            // rows 11 to Rows.Count are removed.
            ws.Rows[(index + 1) + ":" + ws.Rows.Count].Delete();
        }

        /// <summary>
        /// Determines whether the specified Excel worksheet is protected.
        /// </summary>
        /// <param name="ws">The worksheet to check.</param>
        /// <returns>True if the worksheet is protected; otherwise, false.</returns>
        public static bool TryGetIsProtected(this Microsoft.Office.Interop.Excel._Worksheet ws)
        {
            try
            {
                // A null sheet gives false inside the try, so nothing is logged for it.
                if (ws == null)
                {
                    return false;
                }

                // ProtectionMode is not considered, so only the three content flags decide the
                // result.
                bool isProtected = ws.ProtectContents || ws.ProtectDrawingObjects || ws.ProtectScenarios;
                return isProtected;
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, nameof(TryGetIsProtected));
            }

            return false;
        }
        /// <summary>
        /// Determines whether the drawing objects in an Excel worksheet are protected.
        /// </summary>
        /// <param name="ws">The worksheet.</param>
        /// <returns>True if the drawing objects are protected; otherwise, false.</returns>
        public static bool TryGetIsDrawingObjectsProtected(this Microsoft.Office.Interop.Excel._Worksheet ws)
        {
            try
            {
                return ws != null && ws.ProtectDrawingObjects;
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, nameof(TryGetIsDrawingObjectsProtected));
            }

            return false;
        }

        /// <summary>
        /// Retrieves a range from a worksheet based on the specified address or name.
        /// </summary>
        /// <param name="sh">The worksheet.</param>
        /// <param name="addressOrName">The address or name of the range.</param>
        /// <returns>The range object, or null if an exception occurs.</returns>
        public static Microsoft.Office.Interop.Excel.Range GetCell(this Microsoft.Office.Interop.Excel._Worksheet sh, string addressOrName)
        {
            try
            {
                // Same lookup as GetRange, returning null with a warning when the address or name
                // cannot be resolved.
                Microsoft.Office.Interop.Excel.Range range = sh.Range[addressOrName];
                return range;
            }
            catch (Exception ex)
            {
                ex.LogExceptionWarn($"GetCell name={addressOrName}");
            }

            return null;
        }

        /// <summary>
        /// Retrieves a cell from a worksheet based on the specified row and column.
        /// </summary>
        /// <param name="sh">The worksheet.</param>
        /// <param name="rowIndex">The row index of the cell.</param>
        /// <param name="columnIndex">The column index of the cell.</param>
        /// <returns>The range at <paramref name="rowIndex"/> and <paramref name="columnIndex"/>; otherwise, null</returns>
        public static Microsoft.Office.Interop.Excel.Range GetCell(this Microsoft.Office.Interop.Excel._Worksheet sh, int rowIndex, int columnIndex)
        {
            try
            {
                // Out-of-range indexes throw and are turned into null with a warning.
                Microsoft.Office.Interop.Excel.Range range = sh.Cells[rowIndex, columnIndex];

                return range;
            }
            catch (Exception ex)
            {
                ex.LogExceptionWarn($"GetCell row={rowIndex}, column={columnIndex}");
            }

            return null;
        }

        /// <summary>
        /// Safely gets the circular reference object for the specified worksheet.
        /// </summary>
        /// <param name="sh">The worksheet to get the circular reference from.</param>
        /// <returns>The circular reference object if found; otherwise, null.</returns>

        public static Microsoft.Office.Interop.Excel.Range SafeGetCircularReference(this Microsoft.Office.Interop.Excel._Worksheet sh)
        {
            try
            {
                // The property itself is null when the sheet has no circular reference. Null can
                // therefore mean either "none" or "failed".
                return sh.CircularReference;
            }
            catch (Exception ex)
            {
                ex.LogExceptionError(nameof(SafeGetCircularReference));
            }

            return null;
        }

        /// <summary>
        /// Tries to get the parent workbook of the specified worksheet.
        /// </summary>
        /// <param name="sh">The worksheet to get the parent workbook from.</param>
        /// <returns>The parent workbook if found; otherwise, null.</returns>

        public static Microsoft.Office.Interop.Excel.Workbook TryGetParentWorkbook(this Microsoft.Office.Interop.Excel._Worksheet sh)
        {
            try
            {
                // The cast throws if the parent is not a Workbook. The exception is logged and
                // null is returned.
                return (Microsoft.Office.Interop.Excel.Workbook)sh.Parent;
            }
            catch (Exception ex)
            {
                ex.LogExceptionError(nameof(TryGetParentWorkbook));
            }

            return null;
        }

        /// <summary>
        /// Retrieves a range from a worksheet based on the specified name range.
        /// </summary>
        /// <param name="ws">The worksheet.</param>
        /// <param name="namedRange">The name of the named range.</param>
        /// <returns>The range object representing the named range, or null if an exception occurs.</returns>
        public static Microsoft.Office.Interop.Excel.Name TryGetNamedValue(this Microsoft.Office.Interop.Excel._Worksheet ws, string namedRange)
        {
            try
            {
                // Looks only in this sheet's Names collection.
                return ws.Names.Item(namedRange);
            }
            catch (Exception ex)
            {
                // Name not found! This is an expected condition when the named range does not exist.
                if (!ex.IsNameNotFound())
                {
                    // A missing name is expected, so it gives null without a log. Only other
                    // failures are logged.
                    ex.LogExceptionError($"{nameof(TryGetNamedValue)}->Worksheet -> get value -> name={namedRange}");
                }
            }
            return null;
        }

        /// <summary>
        /// Retrieves a list of named values from a worksheet that contain a specified substring.
        /// </summary>
        /// <param name="ws">The worksheet.</param>
        /// <param name="namedRange">The substring to search for in named values.</param>
        /// <returns>A list of strings representing the named values that contain the specified substring.</returns>
        public static List<string> TryGetNamedValueContains(this Microsoft.Office.Interop.Excel._Worksheet ws, string namedRange)
        {
            // Wraps the single text in a set so that both overloads share the same
            // case-insensitive matching.
            return TryGetNamedValueContains(ws, new HashSet<string> { namedRange });
        }

        /// <summary>
        /// Retrieves a list of named values from the specified worksheet that contain any of the specified named ranges.
        /// </summary>
        /// <param name="ws">The worksheet.</param>
        /// <param name="namedRanges">The set of named ranges to search for.</param>
        /// <returns>A list of strings representing the named values that contain any of the specified named ranges.</returns>
        public static List<string> TryGetNamedValueContains(this Microsoft.Office.Interop.Excel._Worksheet ws, HashSet<string> namedRanges)
        {
            List<string> result = new List<string>();

            try
            {
                // If enumeration fails partway, the names collected so far are still returned.
                foreach (Microsoft.Office.Interop.Excel.Name name in ws.Names)
                {
                    string currentName = name.Name;
                    // A name is kept when it contains any of the texts, ignoring case. An empty
                    // set matches nothing.
                    if (name.Name.ContainsAnyNoCase(namedRanges.ToArray()))
                    {
                        result.Add(currentName);
                    }
                }
            }
            catch (Exception e)
            {
                e.LogExceptionError(nameof(TryGetNamedValueContains));
            }

            return result;
        }

        public static bool IsExistsNamedValueContains(this Microsoft.Office.Interop.Excel._Worksheet ws, string namedRanges)
        {
            bool isExists = false;
            try
            {
                foreach (Microsoft.Office.Interop.Excel.Name name in ws.Names)
                {
                    string fullName = name.Name;
                    // The search stops at the first case-insensitive match. A failure during the
                    // scan is logged and reported as false.
                    if (fullName.ContainsNoCase(namedRanges))
                    {
                        isExists = true;
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                e.LogExceptionError(nameof(IsExistsNamedValueContains));
            }

            return isExists;
        }

        /// <summary>
        /// Deletes the named ranges that match the specified name from the specified Excel worksheet.
        /// </summary>
        /// <param name="ws">The worksheet containing the named range.</param>
        /// <param name="namedRange">The name of the named range to delete.</param>
        /// <param name="contains">Whether names containing <paramref name="namedRange"/> are deleted instead of exact matches.</param>
        /// <returns>Always null.</returns>
        public static Microsoft.Office.Interop.Excel.Name TryDeleteNames(this Microsoft.Office.Interop.Excel._Worksheet ws, string namedRange, bool contains = false)
        {
            try
            {
                foreach (object item in ws.Names)
                {
                    var name = item as Microsoft.Office.Interop.Excel.Name;
                    // Entries that are not Names, or that have no name text, are skipped.
                    if (name == null) continue;
                    if (name.Name == null) continue;

                    if (contains)
                    {
                        // Both modes here are case-sensitive, unlike the ContainsNoCase lookups
                        // above.
                        if (!name.Name.Contains(namedRange))
                        {
                            continue;
                        }
                    }
                    else
                    {
                        if (name.Name != namedRange)
                        {
                            continue;
                        }
                    }

                    // Every matching name is deleted, not only the first one.
                    NameExtensions.SafeDelete(name);
                }
            }
            catch (Exception ex)
            {
                // A not-found error during the scan is not logged. Any other error stops the
                // deletion, and the names handled so far stay deleted.
                if (!ex.IsNameNotFound())
                {
                    ex.LogExceptionError($"TryDeleteName -> Worksheet ->  name={namedRange}");
                }

            }

            return null;
        }


        /// <summary>
        /// Reapplies all the filters in the specified Excel worksheets.
        /// </summary>
        /// <param name="sheets">The collection of worksheets.</param>
        /// <returns>True if the filters were successfully reapplied; otherwise, false.</returns>
        public static bool ReapplyFilters(this Microsoft.Office.Interop.Excel.Sheets sheets)
        {
            try
            {
                // A null collection returns false, which is the same result as a failure.
                if (sheets == null)
                {
                    return false;
                }

                int count = sheets.Count;
                // Sheets are indexed from 1, so the loop runs from 1 through Count.
                for (int i = 1; i <= count; ++i)
                {
                    try
                    {
                        var sheet = sheets[i];
                        // Sheets with no AutoFilter are left as they are.
                        if (sheet.AutoFilter != null)
                        {
                            sheet.AutoFilter.ApplyFilter();
                        }
                    }
                    catch (Exception e)
                    {
                        // A failure on one sheet is only a warning and does not stop the others.
                        // The method still returns true afterwards.
                        e.LogExceptionWarn(nameof(ReapplyFilters));
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                ex.LogExceptionError($"{nameof(ReapplyFilters)}");
            }

            return false;
        }

        /// <summary>
        /// Tries to get the error cells in the used range of a worksheet.
        /// </summary>
        /// <param name="ws">The worksheet to search for error cells.</param>
        /// <returns>A <see cref="Microsoft.Office.Interop.Excel.Range"/> object representing the error cells in the used range of the worksheet, or <c>null</c> if no error cells are found or an exception occurs.</returns>
        public static Microsoft.Office.Interop.Excel.Range TryGetErrorCells(this Microsoft.Office.Interop.Excel._Worksheet ws)
        {
            try
            {
                // SpecialCells throws when no formula in the used range returns an error. Null
                // here therefore covers both "no error cells" and a real failure.
                return ws.UsedRange.SpecialCells(
                    Microsoft.Office.Interop.Excel.XlCellType.xlCellTypeFormulas,
                    Microsoft.Office.Interop.Excel.XlSpecialCellsValue.xlErrors);
            }
            catch
            {
                // swallow
            }

            return null;
        }
    }
}
