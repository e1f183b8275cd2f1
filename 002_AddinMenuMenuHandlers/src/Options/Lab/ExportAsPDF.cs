/*
 * Exports the open workbook as a PDF in the same folder as its source file and opens the result;
 * the handler answers to two menu names. Do shows a busy indicator and returns to the UI
 * synchronization context before calling Excel. It records an analytics event and picks a PDF name
 * that differs from any existing file. Exceptions are shown as an error alert, and EndOperation
 * runs on every path once the try block is entered.
 */
using AddinAPI;

using AddinInterfaces.Interfaces;
using AddinMenu.Properties;
using DotNetUtils;
using Talvezo.DotNet.Utils.IO;
using ExcelExtensions;

using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;

using Microsoft.Office.Interop.Excel;
using Talvezo.DotNet.WinUtils;

namespace AddinMenu.MenuHandlers.Options.Lab
{
    [MenuHandler(Names = new[] { "export_as_pdf", "export_as_pdf_connect" })]
    public class ExportAsPDF : MenuHandlerBase
    {
        public override async Task Do(ICallContext context)
        {
            LogHelper.Info("ExportAsPDF -> Begin");
            // This return happens before BeginOperation, so no EndOperation is needed on this
            // path.
            if (IsRunningOrLoading(context))
            {
                return;
            }
            try
            {
                await Ctrl.UI.BeginOperation(true, false, context.Cts, Ctrl.RM.GetString("Working")).ConfigureAwait(false);
                // ConfigureAwait(false) above may resume on a pool thread, and awaiting the
                // synchronization context moves back to the UI thread before the Excel interop
                // calls below.
                await Ctrl.UI.SynchronizationContext;

                SendTrackAnalytics(context, AddinInterfaces.Interfaces.AnalyticsConstants.EXPORT_AS_PDF);

                Workbook wb = context.RunningApp.Document.AsWorkbook();
                // Only the extension changes, so a source path ending in Book1.xlsx gives
                // Book1.pdf in the same folder.
                string pdfFile = Path.ChangeExtension(context.FilePath!, ".pdf");
                if (File.Exists(pdfFile))
                {
                    // When a PDF of that name already exists, the name is replaced with the one
                    // NextAvailableFilename returns, so the existing file is not the export
                    // target.
                    pdfFile = pdfFile.NextAvailableFilename();
                }
                LogHelper.Info($"ExportAsPDF -> Saving to {pdfFile}");
                wb.ExportAsFixedFormat(XlFixedFormatType.xlTypePDF, pdfFile, OpenAfterPublish: true);
            }
            catch (Exception ex)
            {
                Ctrl.Alerts.ErrorMessage(ex.Message);
            }
            finally
            {
                Ctrl.UI.EndOperation();
            }
        }

        public override Bitmap? GetBitmap(ICallContext context)
        {
            return null;
        }

        public override string GetLabel(ICallContext context)
        {
            return Ctrl.RM.GetString(nameof(AddinMenu.Properties.Resources.ExportPDFButton));
        }

        public override bool IsEnabled(ICallContext context)
        {
            // The synchronous override waits on the asynchronous validity check.
            return IsValidFileAndNotLoading(context).Result;
        }
    }
}
