/*
 * Finds, updates and deletes the Excel workbook styles that belong to one report, where a style
 * belongs to report N when its name ends with "-N". The name test in IsReportStyle drives both the
 * list of style names and the style lookup that runs before deletion. Updates go one style name at
 * a time through the injected style wrapper, which adds a missing style or updates an existing
 * one. Failures on a single style are logged as warnings and skipped, and most methods also catch
 * failures over a whole pass, logging them as errors and returning false or a partial result.
 */
using Talvezo.DotNet.Infra.Abstracts;
using TalveZo.DotNet.Infra.Abstracts;
using Talvezo.DotNet.Models.ReportBuilder;
using DotNetUtils;
using Microsoft.Office.Interop.Excel;
using System.Collections.Generic;
using Style = Microsoft.Office.Interop.Excel.Style;

namespace TelteBex.Reports
{
    public class ReportStylesHandler : IReportStylesHandler
    {
        /// <summary>
        /// Injected through the constructor and used only to add or update styles, not for lookup
        /// or deletion.
        /// </summary>
        private IStyleWrapper<Workbook, Style> _styleWrapper;

        public ReportStylesHandler(IStyleWrapper<Workbook, Style> styleWrapper)
        {
            _styleWrapper = styleWrapper;
        }

        /// <summary>
        /// Deletes all the styles that were created for a specific report.
        /// </summary>
        public void DeleteReportStyles(Workbook workbook, int reportId)
        {
            // Matching styles are gathered into a list first, so no style is deleted while
            // workbook.Styles is being enumerated.
            var reportStyles = GetReportStyles(workbook, reportId);
            try
            {
                foreach (var style in reportStyles)
                {
                    // The name is read before Delete so it can still be logged if Delete throws.
                    string styleName = style?.Name;
                    try
                    {
                        style?.Delete();
                    }
                    catch (System.Exception ex)
                    {
                        ExceptionUtils.LogExceptionWarn(ex, $"{GetType().Name}.{nameof(DeleteReportStyles)} for reportId = {reportId}, styleName = {styleName}");
                    }
                }
            }
            catch (System.Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, $"{GetType().Name}.{nameof(DeleteReportStyles)} for reportId = {reportId}");
            }
        }

        /// <summary>
        /// Gets the names of the custom styles that were defined for the report.
        /// </summary>
        public List<string> GetReportCustomStyleNames(Workbook workbook, int reportId)
        {
            List<string> styles = new List<string>();
            // Unlike GetReportStyles, there is no outer try here, so an exception while
            // enumerating workbook.Styles reaches the caller; only failures on a single style are
            // logged and skipped.
            foreach (Style style in workbook.Styles)
            {
                try
                {
                    // Is our style?
                    if (!IsReportStyle(style.Name, reportId))
                    {
                        continue;
                    }

                    styles.Add(style.Name);
                }
                catch (System.Exception e)
                {
                    ExceptionUtils.LogExceptionWarn(e, $"{GetType().Name}.{nameof(GetReportCustomStyleNames)} - could not retrieve report style. report = {reportId}");
                }
            }
            return styles;
        }

        /// <summary>
        /// Updates the report styles with the given custom styles.
        /// </summary>
        public bool UpdateReportCustomStyleNames(Workbook workbook, int reportId, IDictionary<string, ReportBuilderCellStyleData> styleDatasMap)
        {
            try
            {
                var updateSucceeded = true;
                // Each key is the style name to create or update, and each value holds the
                // formatting to apply to it.
                foreach (var styleNameAndStyleData in styleDatasMap)
                {
                    if (!UpdateReportCustomStyleName(workbook, styleNameAndStyleData.Key, styleNameAndStyleData.Value))
                    {
                        // Style Data: mark update as failed, but continue updating other styles.
                        LogHelper.Warn(GetType().Name + $".{nameof(UpdateReportCustomStyleNames)} - Failed updating report style with name = {styleNameAndStyleData.Key}");
                        updateSucceeded = false;
                    }
                }
                return updateSucceeded;
            }
            catch (System.Exception e)
            {
                // An exception skips the remaining entries and gives false; a null map also ends
                // here once the foreach starts.
                ExceptionUtils.LogExceptionError(e, GetType().Name + $".{nameof(UpdateReportCustomStyleNames)}");
                return false;
            }
        }

        /// <summary>
        /// Is this custom name a custom style for the given report?
        /// </summary>
        public bool IsReportStyle(string styleName, int reportId)
        {
            // For reportId 12 the suffix is "-12", so "Header-12" matches but "Header-112" does
            // not; names rejected by IsNullOrEmpty never match.
            return !styleName.IsNullOrEmpty() && styleName.EndsWith($"-{reportId.ToString()}");
        }

        /// <summary>
        /// Updates a custom report style, or creates the custom style if doesn't exist.
        /// </summary>
        private bool UpdateReportCustomStyleName(Workbook workbook, string styleName, ReportBuilderCellStyleData styleData)
        {
            // Success is judged only by the wrapper returning a style object, so a null result
            // counts as a failed update.
            var style = _styleWrapper.AddOrUpdateStyle(workbook, styleName, styleData);
            return style != null;
        }

        /// <summary>
        /// Gets All the styles that were created for the given report.
        /// </summary>
        private List<Style> GetReportStyles(Workbook workbook, int reportId)
        {
            var styles = new List<Style>();
            try
            {
                foreach (Style style in workbook.Styles)
                {
                    // Declared outside the inner try so the catch can log whichever name was read
                    // before the failure; a null style gives a null name.
                    string styleName = null;
                    try
                    {
                        // Is our style?
                        styleName = style?.Name;
                        if (!IsReportStyle(styleName, reportId))
                        {
                            continue;
                        }

                        styles.Add(style);
                    }
                    catch (System.Exception e)
                    {
                        ExceptionUtils.LogExceptionWarn(e, $"{GetType().Name}.{nameof(GetReportStyles)} for reportId = {reportId}, styleName = {styleName}");
                    }
                }
            }
            catch (System.Exception e)
            {
                // Styles matched before enumeration failed are still in the returned list.
                ExceptionUtils.LogExceptionError(e, $"{GetType().Name}.{nameof(GetReportStyles)} for reportId = {reportId}");
            }
            return styles;
        }
    }
}
