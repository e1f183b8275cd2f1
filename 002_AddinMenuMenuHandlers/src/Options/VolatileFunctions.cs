/*
 * Scans each worksheet of the active workbook for formulas that call volatile functions and lists
 * the matching cells in a modeless dialog. Do walks the sheets under a cancellable busy indicator
 * and skips the data-storage sheet. For each name in RangeExtensions._excelVolatileFormulas, it
 * gathers the hits from GetFunctions into one list. A failure on one sheet is logged and the scan
 * continues with the next. After EndOperation, any earlier dialog is closed and a new one receives
 * the gathered references; the dialog is kept in a field so that a later run or End can close it.
 */
using AddinInterfaces.Interfaces;

using AddinMenu.Properties;

using AddinUI;

using AddinUIDemo;


using DotNetUtils;
using Talvezo.DotNet.Utils.IO;
using Talvezo.DotNet.WinUtils;
using Talvezo.DotNet.WinUtils.WinForms;

using ExcelExtensions;

using Microsoft.Office.Interop.Excel;

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

using Application = Microsoft.Office.Interop.Excel.Application;
using Range = Microsoft.Office.Interop.Excel.Range;
using WinFormsUtils = Talvezo.DotNet.WinUtils.WinForms.WinFormsUtils;

#nullable disable
namespace AddinMenu.MenuHandlers.Options
{
    [AddinAPI.MenuHandler(Names = new[] { "volatile_functions" })]
    public class VolatileFunctions : MenuHandlerBase
    {
        // Dialog opened by the latest run, or null; replaced on each run and closed by End.
        private CellsListDlg _dlg ;

        public override async Task Do(ICallContext context)
        {
            LogHelper.Info("VolatileFunctions");
            // Created before the try so that the dialog still gets whatever was gathered when the
            // scan is cancelled or throws.
            ExcelCellReferences replcsngs = new ExcelCellReferences();
            try
            {
                await Ctrl.UI.BeginOperation(true, true, context.Cts, "Searching...").ConfigureAwait(false);
                await Ctrl.UI.SynchronizationContext;
                Workbook wb = context.RunningApp.Document.AsWorkbook();

                foreach (Worksheet sh in wb.Worksheets)
                {
                    string shName = "";
                    try
                    {
                        shName = sh.Name;
                        // Cancellation is checked once per sheet; hits collected before it stay in
                        // the list and are still shown.
                        if (context.Cts.Token.IsDisposedOrCancelled())
                        {
                            break;
                        }
                        // This sheet has the same name as the storage container, so it is left out
                        // of the search.
                        if (shName == Ctrl.DataStorage.StorageContainerName)
                        {
                            continue;
                        }
                        foreach (string fn in RangeExtensions._excelVolatileFormulas)
                        {
                            // The bracket restricts matches to call syntax: a name NOW would be
                            // searched as "NOW(", which hits =NOW()+1 but not a formula mentioning
                            // NOW without a bracket after it.
                            replcsngs.AddRange(GetFunctions(context.Cts.Token, sh, fn + "("));
                        }
                        // Updating the label and pumping messages after each sheet shows progress
                        // and keeps the UI responsive.
                        Ctrl.UI.SetLabelText($"Sheet {shName}");
                        Ctrl.UI.DoEvents();

                    }
                    catch (Exception ex)
                    {
                        ex.LogExceptionError($"Search in {shName} sheet.");
                    }
                }
            }
            catch (Exception ex)
            {
                ex.LogExceptionError(nameof(VolatileFunctions));
            }
            finally
            {
                Ctrl.UI.EndOperation();
            }

            try
            {
                // Closes the dialog from a previous run, if any, before the field is replaced.
                WinFormsUtils.SafeCloseAndDispose(_dlg);
                PrepareModalessDialog();
                _dlg = new CellsListDlg { ExcelCellReferences = replcsngs , ControlObjects = Ctrl, Context = context };
                // Shown modeless and owned by the active Excel window, so Do returns while the
                // list stays open.
                _dlg.Show(AddinManager.CurrentContext().ActiveWin32Window());
            }
            catch (Exception ex)
            {
                ex.LogExceptionError(nameof(VolatileFunctions));
            }
        }

        public override void End()
        {
            base.End();
            // Closes the dialog so that it does not stay open after the handler ends.
            WinFormsUtils.SafeCloseAndDispose(_dlg);
        }

        /// <summary>
        /// Search list of cells containing a reference to the function "function"
        /// </summary>
        /// <param name="cts">Token that stops the search</param>
        /// <param name="sh">Sheet to search</param>
        /// <param name="function">Function to search for</param>
        protected ExcelCellReferences GetFunctions(CancellationToken cts, _Worksheet sh, string function)
        {
            int ii = 0;
            ExcelCellReferences ret = new ExcelCellReferences();
            HashSet<string> cellAddresses = new HashSet<string>();
            // Searches formula text, not values, for a partial, case-insensitive match, row by
            // row; Find returns null when nothing matches, which skips the loop and gives an empty
            // result.
            Range range = sh.UsedRange.Find(function,
                Type.Missing,
                Microsoft.Office.Interop.Excel.XlFindLookIn.xlFormulas,
                Microsoft.Office.Interop.Excel.XlLookAt.xlPart,
                Microsoft.Office.Interop.Excel.XlSearchOrder.xlByRows,
                Microsoft.Office.Interop.Excel.XlSearchDirection.xlNext,
                false,
                Type.Missing,
                Type.Missing);

            while (range != null)
            {
                // FindNext wraps back to the first hit after the last one, so the first repeated
                // address means every match has been seen; the set also keeps duplicates out of
                // the result.
                string cellAddress = range.Address[XlReferenceStyle.xlA1];

                // if we are in a circle, then break
                if (cellAddresses.Contains(cellAddress))
                {
                    break;
                }
                cellAddresses.Add(cellAddress);
                ret.Add(new ExcelCellReference
                {
                    Sheet = sh.Name,
                    Formula = range.Formula,
                    Value = range.get_Value(),
                    Cell = range.TryGetAddress()
                });
                // Cancellation is checked after each advance, so a cancelled search returns the
                // hits found so far.
                range = sh.UsedRange.FindNext(range);
                if (cts.IsCancellationRequested)
                {
                    break;
                }
                ++ii;
                // Every 50 hits the thread pauses 200 ms, and every 20 hits pending UI messages
                // are processed; at hit 100 both happen.
                if (ii % 50 == 0)
                {
                    Thread.Sleep(200);
                }
                if (ii % 20 == 0)
                {
                    Ctrl.UI.DoEvents();
                }
            }
            return ret;
        }

        public override Bitmap GetBitmap(ICallContext context)
        {
            return null;
        }

        public override string GetLabel(ICallContext context)
        {
            return Ctrl.RM.GetString(nameof(AddinMenu.Properties.Resources.VolatileFunctionsButton));
        }

        public override bool IsEnabled(ICallContext context)
        {
            // Disabled for CSV files in addition to the base file and loading checks.
            return IsValidFileAndNotLoading(context).Result && !context.FilePath.IsCsvFile();
        }

        // Stays visible when the user is logged out.
        public override bool IsLoggedOutVisible(ICallContext context)
        {
            return true;
        }
    }
}
