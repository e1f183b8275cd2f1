/*
 * Shows each number's share of a one-column total by writing percentage formulas into the column
 * to its right, with data bars. Do checks the selection and computes three sums over the source
 * cells: absolute, positive and negative. BuildSumFromRange then turns each numeric cell into a
 * formula keyed by its right-hand neighbour's address. After an analysis column is added,
 * SetValueAndFormatting writes those formulas and applies one data-bar rule per dictionary.
 * Subclasses pick Abs mode, with one bar colour, or PosNeg mode, where negatives get their own
 * denominator and colour.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using AddinInterfaces;
using AddinInterfaces.Interfaces;
using AddinMenu.MenuHandlers.Analysis;
using ExcelExtensions;
using SyncInterfaces;
using DotNetUtils;
using Talvezo.DotNet.WinUtils;
using Microsoft.Office.Interop.Excel;

namespace AddinMenu.MenuHandlers.Analysis;

public abstract class VerticalAnalysisBase : AnalysisBase
{
    public enum VerticalMode
    {
        Abs,
        PosNeg
    }

    public class SumData
    {
        /// <summary>
        /// Keys are neighbour-cell addresses and values are formula strings. Every numeric cell
        /// goes into the all-values map and into exactly one of the other two.
        /// </summary>
        public Dictionary<string, string> AllDataDictionary { get; set; } = new Dictionary<string, string>();
        public Dictionary<string, string> PositiveDataDictionary { get; set; } = new Dictionary<string, string>();
        public Dictionary<string, string> NegativeDataDictionary { get; set; } = new Dictionary<string, string>();
    }
    public abstract VerticalMode Mode { get; }
    
    public override string GetLabel(ICallContext context)
    {
        return null;
    }

    public override async Task Do(ICallContext context)
    {
        if (IsRunningOrLoading(context)) return;
        try
        {
            LogHelper.Info(GetLabel(context));
            Range selection = context.RunningApp.App.AsExcelApp().SelectionIntersectWithUsedRange();
            if (selection.IsNullOrEmpty())
            {
                Ctrl.Alerts.ErrorMessage(Ctrl.RM.GetString("NoRangeSelected"));
                return;
            }
                
            bool isSingleRange = selection.Count == 1;

            // The earlier ConfigureAwait(false) may leave this method off the UI thread, so the
            // next await resumes on the UI synchronization context before further Excel calls.
            await Ctrl.UI.BeginOperation(true, true, context.Cts).ConfigureAwait(false);
            await Ctrl.UI.SynchronizationContext;
            // The selection must lie in one column. When one cell is selected, the cells its
            // formula refers to must also lie in one column.
            if (selection.GetUniqueColumns().Count != 1 || (isSingleRange && selection.DirectPrecedents.GetUniqueColumns().Count != 1))
            {
                Ctrl.Alerts.InfoMessage(Ctrl.RM.GetString("VerticalSingleColumn"));
                return;
            }

            if (IsAnalysisRange(selection.EntireColumn))
            {
                Ctrl.Alerts.ErrorMessage("Please select a non-analysis column.");
                return;
            }

            Ctrl.API.SendTrackAnalytics(Analytics(context), context.Cts.Token);
            Range selectedCell = selection.Cells[1];
            Range selectedRange = selection;
            SumData sumData = null;
            if (isSingleRange)
            {
                // With one cell selected, the source data is that cell's direct precedents, for
                // example the range inside a SUM formula.
                selectedRange = selection.DirectPrecedents;
                selectedCell = selectedRange.Cells[1];
            }
            else
            {
                // The top cell holds the whole, so the sums and shares are of the cells below it.
                selectedRange = selection.Offset[1].Resize[selection.Count - 1];
            }
            // For the values 30, -10 and 60, the absolute sum is 100, the positive sum is 90 and
            // the negative sum is -10.
            double sumValue = (double)selectedRange.SumRange((num) => Math.Abs(num), context.Cts.Token);
            double sumValuePositive = (double)selectedRange.SumRange((num) => num >= 0 ? num : 0, context.Cts.Token);
            double sumValueNegative = (double)selectedRange.SumRange((num) => num < 0 ? num : 0, context.Cts.Token);
            sumData = BuildSumFromRange(selectedRange, sumValue, sumValuePositive, sumValueNegative, context.Cts.Token);
            // A null result means cancellation was requested during the scan, so nothing is
            // written.
            if (sumData is null)
                return;
            AddAnalysisColumnIfNeeded(context.RunningApp.Document.AsWorkbook(), (Worksheet)context.RunningApp.Sh.AsWorksheet(), (selectedCell.EntireColumn), ExcelExtensions.Analysis.BuildVerticalNamedRange(selectedCell.Column), 1, 1);
            if (!isSingleRange)
            {
                // The top cell holds the whole, so its share is written as 100%.
                SetCellValueAndPercentageFormatting(selectedCell.NextCol(), "=1/1");
            }
            
            try
            {
                if (Mode == VerticalMode.PosNeg)
                {
                    SetValueAndFormatting(context, sumData.PositiveDataDictionary, _posColor);
                    SetValueAndFormatting(context, sumData.NegativeDataDictionary, _negColor);
                }
                else
                {
                    SetValueAndFormatting(context, sumData.AllDataDictionary, _posColor);
                }
            }
            catch (Exception e)
            {
                ExceptionUtils.LogExceptionError(e, "PositiveNegative data");
            }
        }
        catch (Exception e)
        {
            Ctrl.Alerts.ErrorMessage(e.Message);
        }
        finally
        {
            Ctrl.UI.EndOperation();
        }
    }

    /// <summary>
    /// Excel's interop colour properties take OLE colour integers, so the RGB values are converted
    /// once here.
    /// </summary>
    private readonly int _posColor = System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.FromArgb(99, 142, 198));
    private readonly int _negColor = System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.FromArgb(255, 10, 10));

    /// <summary>
    /// Stops at cancellation without adding formatting. A failure on one cell is logged, and the
    /// loop moves on to the next address.
    /// </summary>
    private void SetValueAndFormatting(ICallContext context, Dictionary<string, string> dic, int color)
    {
        foreach (string address in dic.Keys)
        {
            try
            {
                if (context.Cts.IsCancellationRequested)
                {
                    return;
                }
                SetCellValueAndPercentageFormatting(context.RunningApp.Sh.AsWorksheet().Range[address], dic[address]);
            }
            catch (Exception e)
            {
                ExceptionUtils.LogExceptionWarn(e, $"Error setting percentage value for {address} - val = {dic[address]}");
            }
        }
        // add formatting
        try
        {
            // All addresses are joined into one multi-area range, so a single data-bar rule is
            // applied and scaled across all of them.
            Range formattingRange = context.RunningApp.Sh.AsWorksheet().Range[String.Join(DataProcessingExtensions.MultiValueSeparator, dic.Keys)];
            formattingRange.FormatConditions.Delete();
            formattingRange.FormatConditions.AddDatabar();
            // Earlier rules were just deleted, so index 1 of this 1-based collection is the data
            // bar added above.
            dynamic formatCondition = formattingRange.FormatConditions[1];
            formatCondition.BarColor.Color = color;
        }
        catch (Exception e)
        {
            ExceptionUtils.LogExceptionWarn(e, $"Error setting format val = {string.Join(DataProcessingExtensions.MultiValueSeparator, dic.Keys)}");
        }
    }

    /// <summary>
    /// Skips empty cells and text cells. In PosNeg mode a cell's denominator depends on its sign.
    /// </summary>
    protected SumData BuildSumFromRange(Range cells, double sumValue, double sumValuePositive, double sumValueNegative, System.Threading.CancellationToken cts)
    {
        var sumData = new SumData();
        foreach (Range cell in cells)
        {
            try
            {
                if (cts.IsCancellationRequested) return null;
                if (cell.Value == null || // skip emtpy cell
                    cell.Value is string) // skip non value clls
                {
                    continue;
                }

                string address = cell.NextCol().TryGetAddress();
                var value = cell.Value;
                // Invariant culture keeps '.' as the decimal separator, which the Formula property
                // expects. For 30 with an absolute sum of 100 this gives =ABS(30/100), which is
                // 30%.
                sumData.AllDataDictionary[address] = string.Format(CultureInfo.InvariantCulture, "=ABS({0}/{1})", value, sumValue);
                // Zero counts as positive. In PosNeg mode, 30 becomes =ABS(30/90) and -10 becomes
                // =ABS(-10/-10), which is 100% of the negatives.
                if (value >= 0)
                {
                    sumData.PositiveDataDictionary[address] = string.Format(CultureInfo.InvariantCulture, "=ABS({0}/{1})", value, sumValuePositive);
                }
                else
                {
                    sumData.NegativeDataDictionary[address] = string.Format(CultureInfo.InvariantCulture, "=ABS({0}/{1})", value, sumValueNegative);
                }
            }
            catch (Exception e)
            {
                ExceptionUtils.LogExceptionWarn(e, $"BuildSumFromRange");
            }
        }

        return sumData;
    }

    /// <summary>
    /// The formula is set first so that the percentage format applies to its computed share.
    /// </summary>
    protected void SetCellValueAndPercentageFormatting(Range cell, string formula)
    {
        cell.Formula = formula;
        cell.TrySetPercentageFormat();
    }

    public override Bitmap GetBitmap(ICallContext context)
    {
        return null;
    }
}
