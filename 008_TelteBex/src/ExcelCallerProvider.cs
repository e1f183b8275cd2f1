using AddinInterfaces.Interfaces;
using Talvezo.DotNet.Utils.IO;
using RestSharp;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using ExcelDna.Integration;
using Microsoft.Office.Interop.Excel;
using DotNetUtils;

namespace TelteBex
{
    /// <summary>
    /// An implementation of <inheritdoc cref="ICallerInfoProvider"/> that exposes all Excel Methods needed for getting the calling file name.
    /// This Implementation usese the ExcelDna Integration and shoulf be platform dependent for Windows only
    /// </summary>
    public class ExcelCallerProvider : ICallerInfoProvider
    {
        /// <summary>
        /// Static, so the query-to-path cache is shared by all instances and cleared by ClearCache
        /// on any of them.
        /// </summary>
        private static ConcurrentDictionary<string, string> _pathCache = new ConcurrentDictionary<string, string>();
        private readonly Microsoft.Office.Interop.Excel.Application _app;
        private readonly ICallerStringHelper _callerStringHelper;
        // Reconstructed worksheet names are stable per (workbook, sheetId), so we cache the
        // string rather than scoping the cache by ExcelReference instance.
        private static readonly Dictionary<(string WorkbookName, nint SheetId), string> _sheetNameCache = new Dictionary<(string, nint), string>();

        public ExcelCallerProvider(Microsoft.Office.Interop.Excel.Application app)
        {
            _app = app;
            _callerStringHelper = new CallerStringHelper();
        }

        /// <summary>
        /// This method will add a query and its file path to a cache, means that from now, any future request for that query will return the file path
        /// without any processing or acessing the APIs
        /// </summary>
        /// <param name="queryId">the file path of the workbook as a key</param>
        /// <param name="filepath">the file path as a cached value</param>
        public void AddFileToCache(string queryId, string filepath)
        {
            _pathCache[queryId] = filepath;
        }

        public void ClearCache()
        {
            _pathCache.Clear();
            _sheetNameCache.Clear();
        }

        /// <summary>
        /// This method olny returns the name of the workbook by refernecing the query in the cache
        /// Which has been added by <see cref="AddFileToCache(string, string)"/>
        /// </summary>
        /// <param name="queryId">the query id is defined by the caller (may be Guid, or "value", etc)
        /// and should represent the current query</param>
        /// <returns>the file path</returns>
        public string TryGetCallingFileName(string queryId)
        {
            // On a miss the path is computed once from the current caller and reused for every
            // later call with this query id.
            if(!_pathCache.TryGetValue(queryId, out var path))
            {
                _pathCache[queryId] = TryGetCallingFileName();
                path = _pathCache[queryId];
            }
            return path;
        }

        public string TryGetCallingFileName()
        {
            ExcelReference reference = (ExcelReference)XlCall.Excel(XlCall.xlfCaller);
            string sheet = (string)XlCall.Excel(XlCall.xlSheetNm, reference); //It is possible, here, to return the sheet name instead of the workbook name.

            // Info type 2 returns the folder path, used with the file name from type 88 to build
            // the full path.
            object path = XlCall.Excel(XlCall.xlfGetDocument, 2, sheet);
            object filename = XlCall.Excel(XlCall.xlfGetDocument, 88, sheet); //88 - File name

            if (path is string && filename is string)
            {
                string rawPath = path.ToString();
                string rawFileName = GetFileNameUsingApplication(filename.ToString());
                // Local paths are joined with the platform separator after normalizing the drive
                // letter; other paths are joined with a forward slash.
                if (FilesUtils.IsLocalFile(rawPath))
                {
                    return Path.Combine(FilesUtils.NormalizeDriveLetter(rawPath), rawFileName); // xlfGetDocument returns drive lower case
                }
                return $"{rawPath.TrimEnd(new[] { '/' })}/{rawFileName}";
            }
            // Reached when either lookup did not return a string, such as an unsaved workbook with
            // no folder.
            return GetFileNameUsingApplication(filename.ToString());
        }

        private string GetFileNameUsingApplication(string rawFileName)
        {
            try
            {
                // Maps the name Excel reported to the open workbook's full name and keeps only its
                // file part; on any failure the raw name is returned.
                var raw = _app?.Workbooks[rawFileName];
                return Path.GetFileName(raw?.FullName) ?? rawFileName;
            }
            catch(Exception ex)
            {
                ex.LogExceptionWarn(GetType().Name + ".GetFileNameUsingApplication Failed. Return " + rawFileName);
                return rawFileName;
            }
        }

        public string TryGetCallingCell()
        {
            ExcelReference reference = (ExcelReference)XlCall.Excel(XlCall.xlfCaller);

            // ExcelReference rows and columns are zero-based while xlfAddress expects one-based,
            // so row 0, column 0 becomes A1.
            var cellAddress = (string)XlCall.Excel(XlCall.xlfAddress, 1 + reference.RowFirst, 1 + reference.ColumnFirst);
            var sheetName = (string)XlCall.Excel(XlCall.xlSheetNm, reference); //It is possible, here, to return the sheet name instead of the workbook name.

            return _callerStringHelper.GetCallingCellString(sheetName, cellAddress);
        }

        public string TryGetCallingCell(string queryId)
        {
            ExcelReference reference = XlCall.Excel(XlCall.xlfCaller) as ExcelReference;
            // Converted to one-based, so RowFirst 4 and ColumnFirst 2 give row 5, column 3.
            int row = reference.RowFirst + 1;
            int col = reference.ColumnFirst + 1;
            string workbookName = TryGetCallingFileName(queryId);
            string sheet = GetSheetName(reference, workbookName);
            string colLetter = _callerStringHelper.GetColumnLetter(col);
            return _callerStringHelper.GetCallingCellString(sheet, colLetter, row);
        }

        private string GetSheetName(ExcelReference reference, string workbookName)
        {
            // Cached per workbook and sheet id so the name is rebuilt only once for each sheet.
            var key = (workbookName, reference.SheetId);
            if (!_sheetNameCache.TryGetValue(key, out var sheet))
            {
                sheet = CallerStringHelper.ReconstructSheetName((string)XlCall.Excel(XlCall.xlSheetNm, reference), workbookName);
                _sheetNameCache[key] = sheet;
            }
            return sheet;
        }

        public string TryGetCallingSheetName()
        {
            ExcelReference reference = (ExcelReference)XlCall.Excel(XlCall.xlfCaller);
            return (string)XlCall.Excel(XlCall.xlSheetNm, reference);
        }

        public object TryGetCachedValue(object defaultValue)
        {
            try
            {
                var xlValue = (XlCall.Excel(XlCall.xlfCaller) as ExcelReference)?.GetValue();
                return SanitizeCachedValue(xlValue, defaultValue);
            }
            catch (Exception ex)
            {
                ex.LogExceptionWarn("TryGetCachedValue failed; returning default value");
                return defaultValue;
            }
        }

        /// <summary>
        /// Maps Excel sentinel values (null, ExcelError, ExcelEmpty, ExcelMissing)<br/>
        /// to <paramref name="defaultValue"/>; returns any other value unchanged.
        /// </summary>
        public static object SanitizeCachedValue(object value, object defaultValue)
        {
            // Compared by reference against the ExcelEmpty and ExcelMissing singletons; every
            // error value maps to the default.
            if (value == null || value is ExcelError || value == ExcelEmpty.Value || value == ExcelMissing.Value)
                return defaultValue;
            return value;
        }

    }
}
