/*
 * Finds the Excel name ranges that tie a worksheet to a report id and either re-binds them to a
 * fresh server-side copy of the report or deletes them. GetDetachedObjects scans one or all
 * worksheets for names ending in "dr_report_" plus digits, and turns each into a ClonedReport
 * whose display name comes from the workbook's stored metadata. Repair first asks the reports API
 * to clone the report, then renames every matching name range to carry the new id, deletes the old
 * names, and stores a copy of the metadata under the new id and name. Remove deletes the matching
 * names without calling the API or touching metadata. Only ControlObjects is required; with no
 * name-ranges provider nothing matches, and with no API the clone yields null, so Repair returns
 * false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Interfaces.Reports;
using AddinInterfaces.Interfaces.Repair;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Reports;
using Talvezo.DotNet.Models.ReportBuilder;
using DotNetUtils;
using TalveZo.DotNet.Infra.Abstracts;
using ExcelExtensions;
using Microsoft.Office.Interop.Excel;

namespace TelteBex.Reports
{
	
    /// <summary>
    /// Every public and protected method and property is virtual, so each step (cloning, metadata
    /// access, name matching) can be replaced in a subclass.
    /// </summary>
    public class ReportRepairHandler: IRepairObjectsHandler
    {
        /// <summary>
        /// Supplies NameRangesManager, which does all name lookup and deletion here; it is
        /// dereferenced without a null check, so it must be set.
        /// </summary>
        protected readonly ControlObjects _ctrl;
        private readonly IReportNameRangesProvider _reportNameRangesProvider;
        private readonly IReportsApi _reportsApi;
        private readonly IReportMetadataHandler<Workbook, Worksheet> _reportsMetadataHandler;
        
        /// <summary>
        /// The three optional dependencies default to null, and each one that is missing turns its
        /// step into a no-op or a null result instead of an exception.
        /// </summary>
        public ReportRepairHandler(ControlObjects ctrl,
            IReportNameRangesProvider nameRangesProvider = null,
            IReportsApi reportsApi = null,
            IReportMetadataHandler<Workbook, Worksheet> metadataHandler = null)
        {
            _ctrl = ctrl;
            _reportNameRangesProvider = nameRangesProvider;
            _reportsApi = reportsApi;
            _reportsMetadataHandler = metadataHandler;
        }

        /// <summary>
        /// Returns false for any object that is not a ClonedReport or when cloning fails, and true
        /// only after the new metadata has been written.
        /// </summary>
        public virtual async Task<bool> Repair(ICallContext context, IDetachedObject obj)
        {
            if (obj is not ClonedReport clonedReport)
            {
                return false;
            }
            
            // CloneReport catches exceptions and returns null, so a failed or unavailable API call
            // stops Repair before the workbook is changed.
            var clonedReportResponse = await CloneReport(context, clonedReport);
            if(clonedReportResponse == null)
            {
                return false;
            }

            var newReportId = clonedReportResponse.Id;
            var newReportName = clonedReportResponse.Name;
            
            var workbook = context.RunningApp.Document.AsWorkbook();
            
            var sheet = workbook.GetSheet(clonedReport.WorksheetName);
            
            // Old names are gathered here and removed in a single call after the loop.
            var namesToRemove = new HashSet<string>();
            
            var existingNames = _ctrl.NameRangesManager.GetWorksheetNamesByPredicate(
                workbook, 
                sheet,
                (value) => IsReportNameRange(value, clonedReport.Id));
            
            foreach (var name in existingNames)
            {
                try
                {
                    LogHelper.Info($"ReportsManager --> Repair  found name:{name.Name}");
                    
                    // Only the report's own name part is replaced, so with old id 12 and new id 340,
                    // "dr_report_12_row_A12" becomes "dr_report_340_row_A12" and the row id is kept.
                    string repairName = name.Name.Replace(_reportNameRangesProvider.GetReportNameRange(clonedReport.Id), _reportNameRangesProvider.GetReportNameRange(newReportId));

                    // Sheet-scoped names read as "Sheet1!dr_report_340_row_A12"; everything up to
                    // and including the first "!" is dropped, leaving "dr_report_340_row_A12".
                    // With no "!", IndexOf gives -1 and Substring(0) keeps the whole string.
                    repairName = repairName.Substring(repairName.IndexOf("!", StringComparison.Ordinal) + 1);

                    // Address[1, 1] gives an absolute A1 address such as "$B$3:$D$9", so the new
                    // name is placed on the same cells the old name referred to.
                    var range = sheet.Range[name.RefersToRange.Address[1, 1, XlReferenceStyle.xlA1], Type.Missing];

                    if (range == null)
                    {
                        LogHelper.Warn($"{GetType().Name} --> Repair  range is null for {name.Name}");
                        continue;
                    }

                    LogHelper.Info($"{GetType().Name} --> Repair  found name({name.Name}) range({range.Address[1, 1, XlReferenceStyle.xlA1]}) worksheet ({range.Worksheet.Name}) - new name {repairName}");

                    if (!range.TrySetName(repairName))
                    {
                        LogHelper.Warn ($"{GetType().Name} --> Repair  failed to set new name {repairName}");
                    }
                    
                    // This is reached only when nothing above threw, so a name whose rename
                    // attempt failed in TrySetName is still deleted, while a name whose processing
                    // threw is kept.
                    namesToRemove.Add(name.Name);
                }
                catch (Exception e)
                {
                    ExceptionUtils.LogExceptionError(e, "ReportsManager --> Repair");
                }
            }

            _ctrl.NameRangesManager.DeleteNameRanges(workbook, namesToRemove);

            // Metadata is read only after the names have been renamed and deleted, so a false
            // return here comes after the workbook names already point to the new id.
            var reportMetadata = GetReportMetadataFromStorage(workbook, clonedReport.Id);
            if (reportMetadata == null)
            {
                LogHelper.Warn($"ReportsManager --> Repair  failed to get metadata for {clonedReport.Id}");
                return false;
            }

            var newReportMetadata = reportMetadata.CloneWithNewId(newReportId, newReportName);

            UpdateReportMetadataInStorage(workbook, newReportMetadata);

            return true;
        }

        /// <summary>
        /// Deletes every name matching the report id on the sheet and returns true for any
        /// ClonedReport, even when no name matched.
        /// </summary>
        public virtual Task<bool> Remove(ICallContext context, IDetachedObject obj)
        {
            if (obj is not ClonedReport clonedReport)
            {
                return Task.FromResult(false);
            }
            var workbook = context.RunningApp.Document.AsWorkbook();
            
            var sheet = workbook.GetSheet(clonedReport.WorksheetName);
            
            var namesToRemove = new HashSet<string>();
            
            var existingNames = _ctrl.NameRangesManager.GetWorksheetNamesByPredicate(
                workbook, 
                sheet,
                (value) => IsReportNameRange(value, clonedReport.Id));
            
            foreach (var name in existingNames)
            {
                try
                {
                    LogHelper.Info($"{GetType().Name} --> Repair  found name:{name.Name}");
                    
                    namesToRemove.Add(name.Name);
                }
                catch (Exception e)
                {
                    ExceptionUtils.LogExceptionError(e, $"{GetType().Name} --> Repair");
                }
            }

            _ctrl.NameRangesManager.DeleteNameRanges(workbook, namesToRemove);

            return Task.FromResult(true);
        }

        /// <summary>
        /// An exception while scanning is logged and the reports gathered before it are still
        /// returned; a ClonedReport list is built first and then cast to IDetachedObject.
        /// </summary>
        public virtual List<IDetachedObject> GetDetachedObjects(ICallContext context, string worksheet = null)
        {
            LogHelper.Info($"{GetType().Name} --> GetDetachedObjects entered");

            var result = new List<ClonedReport>();
            
            try
            {
                var workbook = context.RunningApp.Document.AsWorkbook();

                // A null worksheet scans every sheet; sheet objects that are not worksheets, such
                // as chart sheets, are skipped.
                if (worksheet == null)
                {
                    foreach (var sheetObject in workbook.Sheets)
                    {
                        if (sheetObject is not _Worksheet sheet)
                        {
                            continue;
                        }
                        result.AddRange(GetLocalSheetReports(context, workbook, sheet));
                    }
                }
                else
                {
                    LogHelper.Info($"GetLocalSheetDynamicRanges for {worksheet}");
                    var sheet = workbook.GetSheet(worksheet);
                    result.AddRange(GetLocalSheetReports(context, workbook, sheet));
                }
            }
            catch (Exception e)
            {
                ExceptionUtils.LogExceptionError(e,$"{GetType().Name} --> GetDetachedObjects failure");
            }

            return result.Select(clonedReport => (IDetachedObject)clonedReport).ToList();
        }

        /// <summary>
        /// Each name is parsed on its own, so a name that fails to parse is logged and skipped
        /// without losing the others.
        /// </summary>
        protected virtual IEnumerable<ClonedReport> GetLocalSheetReports(ICallContext context,Workbook workbook, _Worksheet sheet)
        {
            var reports = new List<ClonedReport>();
            
            // The pattern requires "dr_report_" followed only by digits at the end, so
            // "dr_report_12" matches but a row name like "dr_report_12_row_A12" does not.
            var namesPredicate = "dr_report_(\\d+)$";
            
            foreach (var sheetName in _ctrl.NameRangesManager.GetWorksheetNamesByRegex(workbook, sheet, namesPredicate))
            {
                try
                {
                    string name = sheetName.Name;

                    if(name.IsNullOrWhiteSpace())
                    {
                        continue;
                    }
    
                    LogHelper.Info($"GetDetachedObjects found {name} {sheet.Name}");
                    
                    var indexOfPrefix = name.IndexOf("dr_report_", StringComparison.Ordinal);
                    
                    // The id is the text after the first "dr_report_": for "Sheet1!dr_report_12"
                    // the prefix starts at index 7, so the substring is "12" and the id is 12.
                    // Digits beyond the Int32 range make Convert.ToInt32 throw, and the catch
                    // below skips that name.
                    var id = Convert.ToInt32(name.Substring(indexOfPrefix + "dr_report_".Length));
                
                    // When there is no metadata or no metadata handler, the report is still
                    // listed, under the name "Unknown".
                    var reportMetadata = GetReportMetadata(context.RunningApp.Document.AsWorkbook(), id);
                    var clonedReport = new ClonedReport()
                    {
                        Id = id,
                        WorksheetName = sheet.Name,
                        Range = sheetName.SafeGetRange(),  
                        Name = reportMetadata?.Name ?? "Unknown"
                    };
                    
                    reports.Add(clonedReport);
                }
                catch (Exception e)
                {
                    ExceptionUtils.LogExceptionError(e,$"{GetType().Name} --> GetDetachedObjects name parsing failure");
                }
            }

            return reports;
        }

        public virtual Type GetDetachObjectType()
        {
            return typeof(ClonedReport);
        }

        public virtual string AnalyticsStr => "report_builder";

        /// <summary>
        /// Returns null when clonedReport is null or when the API call throws, and otherwise keeps
        /// only the response part of the API's tuple.
        /// </summary>
        private async Task<ReportCloneResponse> CloneReport(ICallContext context, ClonedReport clonedReport, AnalyticsData analytics = null)
        {
            try
            {
                if (clonedReport == null)
                {
                    LogHelper.Error($"{GetType().Name}.CloneReport - clonedReport is null");
                    return null;
                }

                var result = await CloneReportInternal(context, clonedReport, analytics);
                
                return result.Item1;
            }
            catch (Exception e)
            {
                ExceptionUtils.LogExceptionError(e,$"{GetType().Name}.CloneReport");
                return null;
            }
        }

        /// <summary>
        /// A null API gives (null, null). The clone is named after the source report with its
        /// worksheet in parentheses, so report "Sales" on sheet "Q1" is requested as "Sales (Q1)".
        /// </summary>
        protected virtual async Task<(ReportCloneResponse, MultiParamResultHttp)> CloneReportInternal(ICallContext context, ClonedReport clonedReport, AnalyticsData analytics = null)
        {
            if (_reportsApi == null)
            {
                return (null, null);
            }
            
            var name = $"{clonedReport.Name} ({clonedReport.WorksheetName})";

            var reportCloneRequest = new ReportCloneRequest()
            {
                ClonedReportName = name,
            };
            
            var result = await _reportsApi.CloneReport(context, reportCloneRequest, clonedReport.Id, analytics);

            return result;
        }

        /// <summary>
        /// Returns null when no metadata handler was supplied, which makes Repair return false.
        /// </summary>
        protected virtual ReportMetadata GetReportMetadataFromStorage(Workbook workbook, int reportId)
        {
            return _reportsMetadataHandler?.GetReportMetadataFromStorage(workbook, reportId);
        }

        protected virtual void UpdateReportMetadataInStorage(Workbook workbook, ReportMetadata newMetadata)
        {
            // Does nothing when no metadata handler was supplied.
            _reportsMetadataHandler?.UpdateReportMetadataInStorage(workbook, newMetadata);
        }

        /// <summary>
        /// Calls the same handler method as GetReportMetadataFromStorage, but GetLocalSheetReports
        /// uses this hook and Repair uses the other, so each can be overridden separately.
        /// </summary>
        protected virtual ReportMetadata GetReportMetadata(Workbook workbook, int reportId)
        {
            return _reportsMetadataHandler?.GetReportMetadataFromStorage(workbook, reportId);
        }

        /// <summary>
        /// With no provider, no name matches, so Repair and Remove find nothing to rename or
        /// delete.
        /// </summary>
        protected virtual bool IsReportNameRange(string name, int reportId)
        {
            if (_reportNameRangesProvider == null)
            {
                return false;
            }
            
            return _reportNameRangesProvider.IsReportNameRange(name, reportId);
        }
    }
}
