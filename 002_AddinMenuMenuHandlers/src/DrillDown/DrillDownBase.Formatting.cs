/*
 * Prepares drill-down query results for an Excel sheet and formats the resulting table.
 * RenameAndOrderColumns adds a file-link column, drops internal and widget-hidden columns, moves
 * key columns to the front and records each column's heading in the context's
 * NormalizedColumnNames map. CreateSheetsHeader then writes those headings into row 3, falling
 * back to the raw column name when a lookup fails. ApplyFormatting maps table headings back to
 * field names to apply each field's number or date format. The handler also rejects runs without a
 * usable file or with several sheets selected.
 */
using System;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using DotNetUtils;
using Talvezo.DotNet.WinUtils;
using ExcelExtensions;
using Excel = Microsoft.Office.Interop.Excel;


namespace AddinMenu.MenuHandlers.DrillDown
{ 
    public abstract partial class DrillDownBase : MenuHandlerBase
    {
        #region Private methods

        /// <summary>
        /// Writes each empty field's name into row startCellRowIndex, in the columns right after
        /// lastCellColumnIndex, and returns how many were written. A failed write does not advance
        /// i, so the next field takes that column. For example, with lastCellColumnIndex 5 and two
        /// fields, the names go to columns 6 and 7 and the method returns 2.
        /// </summary>
        int FillEmptyFields(DrillDownContext drillDownContext, int startCellRowIndex, int lastCellColumnIndex, DrillDownModel mergedModel)
        {
            int i = 0;
            foreach (Axis item in mergedModel.EmptyFields)
            {
                try
                {
                    drillDownContext.DrillDownDataSheet.Cells[startCellRowIndex, lastCellColumnIndex + 1 + i].Value = item.Name;
                    i++;
                }
                catch (Exception ex)
                {
                    ExceptionUtils.LogExceptionError(ex, "FillEmptyFields");
                }
            }
            return i;
        }

        void CreateSheetsHeader(DrillDownModel mergedModel, DrillDownContext drillDownContext)
        {
            // Excel cells are 1-based, so DataTable column i goes to sheet column i + 1, always on
            // header row 3.
            for (var i = 0; i < mergedModel.DT.Columns.Count; i++)
            {
                string colName = mergedModel.DT.Columns[i].ColumnName;
                try
                {
                    drillDownContext.DrillDownDataSheet.Cells[3, i + 1] = drillDownContext.NormalizedColumnNames[colName];
                }
                catch (Exception ex)
                {
                    // If the heading lookup fails, the raw column name is used so the header cell
                    // is never left blank.
                    ExceptionUtils.LogExceptionWarn(ex, "Column heading");
                    drillDownContext.DrillDownDataSheet.Cells[3, i + 1] = colName;
                }

            }
        }

        void ApplyFormatting(Excel.ListObject table, DrillDownModel mergedModel)
        {

            for (int i = 1; i <= table.ListColumns.Count; i++)
            {
                Excel.ListColumn col = table.ListColumns[i];
                var name = col.Name;

                // Table headings hold display names, so they are translated back to field names
                // before the field lookup.
                if (_displayNameToName.ContainsKey(name))
                {
                    name = _displayNameToName[name];
                }
                var field = mergedModel.Fields.GetByName(name);

                try
                {
                    // An explicit field format takes precedence. Date fields without one fall back
                    // to the current culture's short date pattern.
                    if (field?.Format != null)
                    {
                        if (col.DataBodyRange != null)
                        {
                            LogHelper.Info("Column is " + col.DataBodyRange.TryGetAddress());
                            col.DataBodyRange.TrySetFormat(field.Format);
                        }
                    }
                    else if (field != null && field.Type.IsDate())
                    {
                        col.DataBodyRange.TrySetFormat(CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern);
                    }
                }
                catch (Exception ex)
                {
                    // Errors are caught per column, so one bad column does not stop the remaining
                    // columns from being formatted.
                    ExceptionUtils.LogExceptionWarn(ex, "Column set format");
                }


            }
        }

        void RenameAndOrderColumns(DataTable tbl, DrillDownContext drillDownContext, TemplateTable template = null)
        {
            var fileLinkColumnName = "drFileLink";
            // Keeps source data intact by picking the first free numbered name. If drFileLink and
            // drFileLink_1 already exist, the link column becomes drFileLink_2.
            if (tbl.Columns.Contains(fileLinkColumnName))
            {
                LogHelper.Warn($"DrillDown: reserved column '{fileLinkColumnName}' already exists in the source data; using a unique name for the TalveZo file link.");
                var suffix = 1;
                while (tbl.Columns.Contains($"{fileLinkColumnName}_{suffix}"))
                {
                    suffix++;
                }
                fileLinkColumnName = $"{fileLinkColumnName}_{suffix}";
            }
            tbl.Columns.Add(fileLinkColumnName, typeof(string));

            // Links are built only when Doc_ID is present; otherwise the added column stays empty.
            if (tbl.Columns["Doc_ID"] != null)
            {
                for (int i = 0; i < tbl.Rows.Count; i++)
                {
                    // Guard each row independently so a failure on one row does not abort the export.
                    try
                    {
                        var fileName = tbl.Rows[i]["dr_file_name"].ToStringOrEmpty();
                        var docId = tbl.Rows[i]["Doc_ID"].ToStringOrEmpty();
                        // Joins the configured host with the document-version file path for this
                        // Doc_ID, and the result becomes the hyperlink target with the file name
                        // as its text.
                        var pathUrl = NetUtils.CombineUrl(Ctrl.WP.ConfigSettings.Host, Ctrl.WP.AppContext.Urls.DocumentVersionFile(docId));
                        tbl.Rows[i][fileLinkColumnName] = ExcelExtensions.AppExtensions.CreateHyperLink(pathUrl, fileName);
                    }
                    catch (Exception ex)
                    {
                        ExceptionUtils.LogExceptionWarn(ex, $"Failed to build the '{fileLinkColumnName}' link.");
                    }
                }
            }
            //Remove Internal columns we don't want to show to the user
            tbl.RemoveColumns(DrillDownNames.EXCLUDED_HEADER_LIST);
            //Remove hidden fields on widget.
            if (template?.Fields != null)
            {
                tbl.RemoveColumns(template.Fields.Where(f => f.IsHidden).Select(l => l.Name).ToHashSet());
            }

            //Change columns order
            tbl.MoveColumnToIndex("VT_File Status", 0);
            tbl.MoveColumnToIndex("value", 0);
            tbl.MoveColumnToIndex("DT_", 0, name => name.StartsWith("DT_") || name.StartsWith("VT_"));
            tbl.MoveColumnToIndex(fileLinkColumnName, 0);

            //Change columns heading
            for (int i = 0; i < tbl.Columns.Count; i++)
            {
                try
                {
                    var colName = tbl.Columns[i].ColumnName;
                    // Dimension columns lose their DT_ text and gain a suffix, so "DT_Region"
                    // becomes "Region (Dimension)". Other columns use their display name when one
                    // is known.
                    if (colName.StartsWith("DT_"))
                    {
                        colName = colName.Replace("DT_", "");
                        colName += " (Dimension)";
                    }
                    else
                    {
                        if (_nameToDisplayName.ContainsKey(colName))
                        {
                            colName = _nameToDisplayName[colName];
                        }
                    }
                    // The map is keyed by the actual column name, which is the key
                    // CreateSheetsHeader looks up later.
                    drillDownContext.NormalizedColumnNames[tbl.Columns[i].ColumnName] = colName;
                }
                catch (Exception ex)
                {
                    ExceptionUtils.LogExceptionWarn(ex, "Column heading");
                    // On failure the column keeps its own name as its heading, so every remaining
                    // column still gets an entry.
                    drillDownContext.NormalizedColumnNames[tbl.Columns[i].ColumnName] = tbl.Columns[i].ColumnName;
                }
            }
        }

        #endregion

        /// <summary>
        /// Valid only when a running app reports a file and the call's file either exists locally
        /// or has a path starting with "https". Any exception is logged and treated as invalid.
        /// </summary>
        protected override bool IsValidFile(ICallContext context)
        {
            try
            {
                if (context.RunningApp == null)
                    return false;
                
                if (context.RunningApp.File.IsNullOrWhiteSpace())
                    return false;

                if (File.Exists(context.File.LocalPath) || context.File.FilePath.StartsWithNoCase("https"))
                    return true;
            }
            catch (Exception e)
            {
                ExceptionUtils.LogExceptionError(e, "IsValidFile - DrillDown");
            }
            return false;
        }

        public override bool BeforeDo(ICallContext context)
        {
            // Drill-down writes to a single sheet, so a multi-sheet selection shows a warning and
            // cancels before the base checks run.
            if (IsMultipleSheetsSelected(context))
            {
                Ctrl.Alerts.WarnMessage(Ctrl.RM.GetString("MultipleSheetsWarnMessage"));
                return false;
            }
            
            return base.BeforeDo(context);
        }
    }
}
