/*
 * Reads and writes budget report metadata for an Excel workbook, passing the storage calls
 * straight to an injected data storage and rebuilding a report's row and column ids from the
 * workbook's defined names. GetBudgetMetadataFromSheet keeps the given report's identity and fills
 * RowIds and ColumnIds by scanning names beginning dr_budget_{id}_row_ and dr_budget_{id}_column_
 * that point at the sheet. Ids come back ordered by the row or column each name points at.
 */
using AddinInterfaces.Interfaces;
using Talvezo.DotNet.Infra.Abstracts;
using Talvezo.DotNet.Models.ReportBuilder;
using DotNetUtils;
using ExcelExtensions;
using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Application = Microsoft.Office.Interop.Excel.Application;
using Workbook = Microsoft.Office.Interop.Excel.Workbook;

namespace TelteBex.Budgets
{
  public class BudgetsMetadataHandler : IBudgetMetadataHandler<Workbook, Worksheet>
  {
    private readonly IDataStorage _dataStorage;
    private readonly INameRangesManager _NameRangesManager;
    public BudgetsMetadataHandler(IDataStorage dataStorage, INameRangesManager NameRangesManager)
    {
      _dataStorage = dataStorage;
      _NameRangesManager = NameRangesManager;
    }

    public void SaveBudgetsMetadataInStorage(Workbook workbook, ReportsMetadata reports)
    {
      _dataStorage.SaveBudgetsMetadata(workbook, reports);
    }

    public ReportsMetadata GetBudgetsMetadataFromStorage(Workbook workbook)
    {
      return _dataStorage.GetBudgetsMetadata(workbook);
    }

    public void UpdateBudgetMetadataInStorage(Workbook workbook, ReportMetadata report)
    {
      _dataStorage.UpdateBudgetMetadata(workbook, report);
    }

    public void RemoveBudgetMetadataFromStorage(Workbook workbook, int id)
    {
      _dataStorage.RemoveBudgetMetadata(workbook, id);
    }

    public ReportMetadata GetBudgetMetadataFromStorage(Workbook workbook, int id)
    {
      return _dataStorage.GetBudgetMetadata(workbook, id);
    }

    public ReportMetadata GetBudgetMetadataFromSheet(Worksheet sheet, ReportMetadata reportMetadata)
    {
      // Only positive ids are looked up; a zero or negative id yields null, as does a report whose
      // sheet has no row names or no column names.
      if (reportMetadata.Id > 0)
      {
        var rowIds = GetBudgetObjectIds((sheet.Parent as Workbook), sheet.Name, reportMetadata.Id, "_row_");
        var colIds = GetBudgetObjectIds((sheet.Parent as Workbook), sheet.Name, reportMetadata.Id, "_column_");
        if (rowIds.Count == 0 || colIds.Count == 0)
        {
          return null;
        }
        // The input reportMetadata is not changed; a new object is built, copying only Id,
        // TemplateId, Name and IsDynamic alongside the freshly scanned ids.
        return new ReportMetadata()
        {
          Id = reportMetadata.Id,
          TemplateId = reportMetadata.TemplateId,
          Name = reportMetadata.Name,
          IsDynamic = reportMetadata.IsDynamic,
          RowIds = rowIds,
          ColumnIds = colIds
        };
      }
      return null;
    }

    private List<string> GetBudgetObjectIds(Workbook workbook, string sheetName, int reportId, string objectNameRange)
    {
      List<string> ids = new List<string>();
      try
      {
        var prefixName = $"dr_budget_{reportId}{objectNameRange}";
        // The regex is anchored only at the start, so with report 1 the prefix "dr_budget_1_row_"
        // does not match names for report 12 ("dr_budget_12_row_"), because the underscore follows
        // the id. The sheet filter requires RefersTo to begin with this sheet's name, plain or
        // quoted, followed by "!".
        var allBudgetObjects = _NameRangesManager.GetNamesByNameRegex(workbook,
          new Regex($"^{prefixName}")).Where(n => n.RefersToSheet(sheetName)).ToList().OrderBy(n =>
          {
            try
            {
              // Names whose range cannot be read, or any objectNameRange other than the two
              // handled, get sort key -1, so they come before every real row or column.
              Range r = n.SafeGetRange();
              if (r == null) return -1;

              switch (objectNameRange)
              {
                case "_row_":
                  return r.Row;
                case "_column_":
                  return r.Column;
                default:
                  return -1;
              }
            }
            catch
            {
              return -1;
            }
          });

        foreach (var n in allBudgetObjects)
        {
          // Replace strips the prefix, so for report 7 with "_row_" the name "dr_budget_7_row_A12"
          // becomes "A12"; blank results are skipped, and a repeated id keeps only its first,
          // lowest-positioned occurrence.
          var id = n.Name.Replace(prefixName, "");
          if (!string.IsNullOrWhiteSpace(id) && !ids.Contains(id))
          {
            ids.Add(id);
          }
        }

        return ids;
      }
      catch (Exception ex)
      {
        // Any failure is logged and the ids gathered before it are returned; because the sort is
        // deferred, errors during ordering surface in the loop, and an empty result makes
        // GetBudgetMetadataFromSheet return null.
        ex.LogExceptionError(GetType().Name + ".GetBudgetObjectIds");
      }
      return ids;
    }
  }
}
