using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using DotNetUtils;
using ExcelExtensions;
using Microsoft.Office.Interop.Excel;

namespace AddinMenu.MenuHandlers
{
    /// <summary>
    /// Shared low-level formula-write helper for menu handlers that place an output formula
    /// in a cell and want the new value to show up immediately.
    /// <list type="number">
    ///   <item><description>Optionally push the formula to the user's clipboard.</description></item>
    ///   <item><description>Write the formula string into the cell.</description></item>
    ///   <item><description>Apply a number format if supplied.</description></item>
    ///   <item><description>Optionally clear any pre-existing data errors on the file.</description></item>
    ///   <item><description>Trigger <c>FunctionsData.RefreshData</c> so the cell renders its value.</description></item>
    /// </list>
    /// </summary>
    internal static class FormulaWrite
    {
        /// <summary>
        /// Write <paramref name="formula"/> into <paramref name="cell"/>, optionally apply a number
        /// format / clipboard copy / data-error clear, and trigger a data refresh.
        /// </summary>
        /// <param name="ctrl">Active <see cref="ControlObjects"/> instance.</param>
        /// <param name="cell">Target Excel cell. The helper writes the formula here.</param>
        /// <param name="formula">The formula string to write.</param>
        /// <param name="options">Per-flow options; see <see cref="FormulaWriteOptions"/>.</param>
        /// <param name="numberFormat">
        /// Optional number format applied to <paramref name="cell"/> after writing the formula.
        /// </param>
        /// <param name="caller">Auto-populated with the calling member name; used in log scopes.</param>
        internal static Task WriteAndRefresh(
            ControlObjects ctrl,
            ICallContext context,
            Range cell,
            string formula,
            FormulaWriteOptions options,
            string numberFormat = null,
            [CallerMemberName] string caller = null)
        {
            // Clipboard failures are logged and swallowed; the formula is still written and
            // refreshed.
            if ((options & FormulaWriteOptions.CopyToClipboard) != 0)
            {
                try
                {
                    (ctrl.SetClipboardText ?? System.Windows.Forms.Clipboard.SetText).Invoke(formula);
                }
                catch (Exception ex)
                {
                    ex.LogExceptionError($"{caller} -> Clipboard.SetText");
                }
            }

            // The formula is written before the format and the refresh, so the refresh sees the
            // new formula.
            RangeExtensions.TrySetFormulaAsTyped(cell, formula);

            // A null format leaves the cell's existing format unchanged.
            if (numberFormat != null)
            {
                RangeExtensions.TrySetFormat(cell, numberFormat);
            }

            // Errors are cleared before the refresh so its results are not mixed with stale errors
            // for this file path.
            if ((options & FormulaWriteOptions.ClearDataErrors) != 0)
            {
                ctrl.DataErrorsAPI.ClearAll(context.FilePath);
            }

            // The refresh task is returned unawaited; the caller decides whether to await it. The
            // cache is cleared so the new cell is not served a cached value.
            return ctrl.FunctionsData.RefreshData(context, deleteAndRecalcData: true, refreshPivotsAndConnections: true);
        }
    }
}
