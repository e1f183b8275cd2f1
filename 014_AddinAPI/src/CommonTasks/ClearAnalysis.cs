/*
 * Turns off the analysis view on the active sheet. It deletes the columns behind every sheet-level
 * name that contains Analysis._dr_analysis, then deletes those names. It then removes the
 * graphical highlight and the conditional formatting tagged dr_graphical_drilldown.
 */
using AddinInterfaces.Interfaces;
using Talvezo.DotNet.Utils;
using Talvezo.DotNet.Utils.Extensions;
using Talvezo.DotNet.Utils.Logging;
using ExcelExtensions;
using System;
using System.Threading.Tasks;

namespace AddinAPI.CommonTasks
{
    public partial class ClearAnalysis : ICommonTask
    {
        private IGraphicHighlight _graphicHighlight { get; set; }
        private IAlertsManager _alerts { get; set; }

        public ClearAnalysis(IGraphicHighlight graphicHighlight, IAlertsManager alerts, IAddinTasks tasks)
        {
            _graphicHighlight = graphicHighlight;
            _alerts = alerts;
            _addinTasks = tasks;
        }

        public async Task<bool> Run(ICallContext context)
        {
            try
            {
                // Without an active cell nothing is removed and Run returns false.
                if (context.RunningApp.Cell == null)
                    return false;

                foreach (Microsoft.Office.Interop.Excel.Name name in context.RunningApp.Sh.AsWorksheet().Names)
                {
                    try
                    {
                        if (name.Name.IsNullOrWhiteSpace())
                            continue;

                        // The match is a case-insensitive substring test, so any name containing
                        // the marker is affected.
                        if (!name.Name.ContainsNoCase(Analysis._dr_analysis))
                            continue;

                        try
                        {
                            LogHelper.Info($"Try to delete {name.Name} columns");
                            // Removes the entire sheet columns under the named range, not only the
                            // named cells.
                            name.RefersToRange.EntireColumn.Delete();
                        }
                        catch (Exception e)
                        {
                            e.LogExceptionError("AnalysisOff->Error deleting column.");
                        }

                        // The name is deleted even when the column deletion above failed.
                        name.SafeDelete();
                    }
                    catch (Exception e)
                    {
                        // An error on one name is logged and the loop moves on to the next name.
                        e.LogExceptionError("AnalysisOff->Error deleting column.");
                    }
                }
                try
                {
                    LogHelper.Info($"ClearHighLight");
                    _graphicHighlight.ClearGraphicalHighlight(context.RunningApp.File, context.RunningApp.Sh.AsWorksheet().Name);
                    _addinTasks.ClearConditionalFormatting(context.RunningApp.Sh.AsWorksheet(), "dr_graphical_drilldown");
                }
                catch (Exception e)
                {
                    // Highlight errors are shown to the user instead of being thrown; Run still
                    // returns true.
                    _alerts.ErrorMessage(e.Message);
                }

                return true;
            }
            catch (Exception)
            {
                throw;
            }
        }

    }
}
