/*
 * Reports each cell in a circular reference as an error-severity DataError and cannot fix it, so
 * the user gets manual steps through HelpString.
 */
namespace AddinErrorsManager.ErrorHandlers
{
    using AddinInterfaces.Interfaces;
    using AddinInterfaces.Models;
    using AddinInterfaces.Models.Errors;
    using DotNetUtils;
    using Talvezo.DotNet.WinUtils;
    using ExcelExtensions;
    using System;
    using System.Linq;
    using System.Threading.Tasks;

    [ErrorHandlerAtt(Name = "CircularReference")]
    public class CircularReferences : ErrorHandlerBase
    {
        public override async Task<bool> TryResolve(ICallContext context, ControlObjects controlObjects, DataError err, ConfirmOperation confirmOperation = null)
        {
            // Matches CanTryResolve returning false: nothing is attempted and the result is only
            // cleared.
            ClearResult();
            await controlObjects.UI.SynchronizationContext;
            return false;
        }

        public override async Task<bool> Validate(ICallContext context, ControlObjects controlObjects)
        {
            try
            {
                ClearResult();
                await controlObjects.UI.SynchronizationContext;
                // The workbook is read only after switching to the UI context.
                var sheets = context.RunningApp.Document.AsWorkbook().SheetsWithCircularReferences();
                foreach (var item in sheets)
                {
                    // One DataError per reported sheet and cell, with this handler set as its
                    // Resolver so the error can be traced back here.
                    controlObjects.DataErrorsAPI.Add(new DataError(DataErrorType.CircularReferences, context.FilePath, "", item.Sheet, item.Cell)
                    {
                        Severity = DataErrorSeverity.Error,
                        Resolver = this
                    });
                }

                // True only when none were found; for example, two circular cells add two errors
                // and return false.
                return !sheets.Any();
            }
            catch (Exception ex)
            {
                // After logging, the method returns true, just as when nothing is found; errors
                // added before the exception stay in DataErrorsAPI.
                ExceptionUtils.LogExceptionError(ex, "CircularReferences");
            }
            return true;
        }

        public override bool CanTryResolve(DataError err)
        {
            return false;
        }

        public override bool IsSelectable => true;

        public override string Name => "Circular reference";

        public override string HelpString(DataError err) =>
            "Click the \"Formulas\" tab in the ribbon menu at the top of the Excel window. Click the small arrow next to the \"Error Checking\" button. "+
            "Move your mouse over \"Circular References\" and the last entered circular reference will appear. "+
            "Click on this reference to jump to that cell in the spreadsheet.";
    }
}
