/*
 * Removes drill-down analysis from the active sheet and then clears its graphical highlighting and
 * the conditional formatting named dr_graphical_drilldown. Run returns false only when there is no
 * active cell; otherwise it returns true even if some deletions fail. It takes the workbook names
 * that contain the analysis marker and refer to this sheet, deletes the entire columns they point
 * at, then deletes the names. Names whose range cannot be read are filtered out. Per-name errors
 * are only logged, while an error during highlight clearing is shown to the user.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using AddinInterfaces.Interfaces;
using DotNetUtils;
using ExcelExtensions;

namespace AddinAPI.CommonTasks
{
    public partial class ClearAnalysis : ICommonTask
    {
        public ClearAnalysis(IGraphicHighlight graphicHighlight, IAlertsManager alerts, IAddinTasks tasks, INameRangesManager NameRangesManager)
        {
            _graphicHighlight = graphicHighlight;
            _alerts = alerts;
            _addinTasks = tasks;
            _NameRangesManager = NameRangesManager;
        }

        public async Task<bool> Run(ICallContext context)
        {
            if (context.RunningApp.Cell == null)
            {
                return false;
            }

            var ws = context.RunningApp.Sh.AsWorksheet();
            var workbook = context.RunningApp.Document.AsWorkbook();
            // ToList takes a snapshot first, because deleting columns and names while enumerating
            // the live collection would change it under the loop. The analysis names are workbook
            // names (MenuHandlerBase.AddAnalysisColumnIfNeeded): those that refer to this sheet.
            foreach (var drDefNames in _NameRangesManager.GetNamesByPredicate(workbook, n => n.Contains(ExcelExtensions.Analysis._dr_analysis))
                         .Where(n => { try { return n.RefersToRange.Worksheet.Name == ws.Name; } catch { return false; } }).ToList())
            {
                try
                {
                    // The inner catch lets the name be deleted even when its column cannot be
                    // removed, so no name is left pointing at a failed deletion.
                    try
                    {
                        LogHelper.Info($@"Try to delete {drDefNames.Name} columns");
                        drDefNames.RefersToRange.EntireColumn.Delete();
                    }
                    catch (Exception ex)
                    {
                        ExceptionUtils.LogExceptionError(ex, "AnalysisOff->Error deleting column.");
                    }

                    _NameRangesManager.SafeDelete(workbook, drDefNames);
                }
                catch (Exception e)
                {
                    ExceptionUtils.LogExceptionError(e, "AnalysisOff->Error deleting column.");
                }

            }

            // Uses the sheet's Name, so only this sheet's highlight is cleared even though the
            // file is passed as well.
            try
            {
                LogHelper.Info("ClearHighLight");
                _graphicHighlight.ClearGraphicalHighlight(context.RunningApp.File, context.RunningApp.Sh.AsWorksheet().Name);
                _addinTasks.ClearConditionalFormatting(context.RunningApp.Sh.AsWorksheet(), "dr_graphical_drilldown");
            }
            catch (Exception ex)
            {
                _alerts.ErrorMessage(ex.Message);
            }

            return true;
        }

        private readonly IGraphicHighlight _graphicHighlight;
        private readonly IAlertsManager _alerts;
        private readonly IAddinTasks _addinTasks;
        private readonly INameRangesManager _NameRangesManager;
    }
}
