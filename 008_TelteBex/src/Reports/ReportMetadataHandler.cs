/*
 * Keeps report metadata in workbook storage and rebuilds a report's row and column ids from the
 * sheet itself. The storage methods pass straight through to the injected data storage service.
 * Sheet reading copies the stored report's identity fields and takes the row and column ids from
 * workbook named ranges whose names carry the report id. Only ranges on the given sheet count, and
 * ids are ordered by where their ranges sit.
 */
using AddinInterfaces.Interfaces;
using TalveZo.DotNet.Infra.Abstracts;
using Talvezo.DotNet.Models.ReportBuilder;
using DotNetUtils;
using ExcelExtensions;
using Microsoft.Extensions.Logging;
using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace TelteBex.Reports
{
    public partial class ReportMetadataHandler : IReportMetadataHandler<Workbook, Worksheet>
    {
        private readonly INameRangesManager _NameRangesManager;
        private readonly IDataStorage _dataStorage;

        public ReportMetadataHandler(IDataStorage dataStorage, INameRangesManager NameRangesManager)
        {
            this._dataStorage = dataStorage;
            this._NameRangesManager = NameRangesManager;
        }

        public void SaveReportsMetadataInStorage(Workbook workbook, ReportsMetadata reports)
            => _dataStorage.SaveReportsMetadata(workbook, reports);

        public ReportsMetadata GetReportsMetadataFromStorage(Workbook workbook)
            => _dataStorage.GetReportsMetadata(workbook);

        public void UpdateReportMetadataInStorage(Workbook workbook, ReportMetadata report)
            => _dataStorage.UpdateReportMetadata(workbook, report);

        public void RemoveReportMetadataFromStorage(Workbook workbook, int id)
            => _dataStorage.RemoveReportMetadata(workbook, id);

        public ReportMetadata GetReportMetadataFromStorage(Workbook workbook, int id)
            => _dataStorage.GetReportMetadata(workbook, id);

        // reading the report metadata from report sheet includes the TemplateId, Name, IsDynamic based on storage reportMetadata,
        // and row/column ids based on sheet defined named ranges
        public ReportMetadata GetReportMetadataFromSheet(Worksheet sheet, ReportMetadata reportMetadata)
        {
            // A non-positive id returns null before any named ranges are looked up.
            if (reportMetadata.Id <= 0)
                return null;

            var rowIdsFromSheet = GetReportObjectIds((sheet.Parent as Workbook), sheet.Name, reportMetadata.Id, "_row_");
            var columnIdsFromSheet = GetReportObjectIds((sheet.Parent as Workbook), sheet.Name, reportMetadata.Id, "_column_");

            // Rows and columns must both be present; a report with rows but no columns yields null
            // rather than partial metadata.
            if (rowIdsFromSheet.Count == 0 || columnIdsFromSheet.Count == 0)
                return null;

            // Only the id lists come from the sheet; the other fields are carried over from the
            // stored metadata passed in.
            return new ReportMetadata()
            {
                Id = reportMetadata.Id,
                TemplateId = reportMetadata.TemplateId,
                Name = reportMetadata.Name,
                IsDynamic = reportMetadata.IsDynamic,
                RowIds = rowIdsFromSheet,
                ColumnIds = columnIdsFromSheet
            };
        }

        /// <summary>
        /// Returns id suffixes in on-sheet order. On an exception it logs and returns whatever was
        /// collected before the failure, possibly an empty list.
        /// </summary>
        private List<string> GetReportObjectIds(Workbook workbook, string sheetName, int reportId, string objectNameRange)
        {
            var reportObjectIds = new List<string>();
            try
            {
                // get name ranges by format: dr_report_{reportId}_row_{id}/dr_report_{reportId}_column_{id}
                // for instance, for reportId 345, the name ranges will be "dr_report_345_row_{id}"/"dr_report_345_column_{id}"
                string reportRangeName = $"dr_report_{reportId}{objectNameRange}";
                // The pattern is anchored only at the start, but the trailing "_row_" or
                // "_column_" keeps report 34 from matching names of report 345.
                var allRangeNames = _NameRangesManager.GetNamesByNameRegex(workbook, new Regex($"^{reportRangeName}"));
                // The sheet filter requires RefersTo to start with this sheet's name, plain or
                // quoted, followed by "!".
                foreach (Name name in allRangeNames.Where(n => n.RefersToSheet(sheetName))
                    .OrderBy(n =>
                    {
                        // Names whose range cannot be resolved keep -1, so they sort before every
                        // real row or column, which start at 1.
                        int col = -1;
                        try
                        {
                            var abc = n.SafeGetRange();
                            if (abc == null)
                                return col;
                            // Any other suffix leaves every key at -1, and since OrderBy is stable
                            // the names keep their original order.
                            switch (objectNameRange)
                            {
                                case "_row_":
                                    col = abc.Row;
                                    break;
                                case "_column_":
                                    col = abc.Column;
                                    break;
                            }
                        }
                        catch { }
                        return col;
                    })
                    .ToList())
                {
                    // Stripping the prefix leaves the object id, e.g. "dr_report_345_row_17" gives
                    // "17".
                    var objectId = name.Name.Replace(reportRangeName, "");
                    // Blank suffixes are skipped, and for duplicates the first in sorted order
                    // wins.
                    if (!string.IsNullOrWhiteSpace(objectId) && !reportObjectIds.Contains(objectId))
                    {
                        reportObjectIds.Add(objectId);
                    }
                }
                return reportObjectIds;                
            }
            catch (Exception e)
            {
                // The error is logged and not rethrown, so callers see a short or empty list
                // instead of an exception.
                ExceptionUtils.LogExceptionError(e, $"{GetType().Name}.GetReportObjectIds");
            }
            return reportObjectIds;
        }

    }
}
