/*
 * Detects and clears protection on the sheet named by the data storage's container name. Validate
 * looks that sheet up after resuming on the UI synchronization context. When the sheet is
 * protected, it records a ProtectedControlSheet data error whose Resolver is this handler.
 * TryResolve later unprotects the same sheet and, once it reads as unprotected, clears every error
 * of that type for the file.
 */
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Errors;
using DotNetUtils;
using Talvezo.DotNet.WinUtils;
using ExcelExtensions;
using System;
using System.Threading.Tasks;

namespace AddinErrorsManager.ErrorHandlers
{
    [ErrorHandlerAtt(Name = "ProtectedSheet")]
    public class ProtectedControlSheet : ErrorHandlerBase
    {
        public override async Task<bool> TryResolve(ICallContext context, ControlObjects controlObjects, DataError err, ConfirmOperation confirmOperation = null)
        {
            ClearResult();
            // Resumes on the UI synchronization context before any workbook call below.
            await controlObjects.UI.SynchronizationContext;

            var sheet = context.RunningApp.Document.AsWorkbook().GetSheet(controlObjects.DataStorage.StorageContainerName);
            // Type.Missing leaves out the optional password argument, so no password is supplied.
            sheet?.Unprotect(Type.Missing);

            // Success is judged by reading the protection state again, not by the Unprotect call.
            // Errors are cleared only when the sheet no longer reports as protected.
            Result.Success = !sheet.TryGetIsProtected();
            if (Result.Success)
            {
                controlObjects.DataErrorsAPI.ClearAllForType(context.FilePath, DataErrorType.ProtectedControlSheet);
            }
            return Result.Success;
        }

        public override async Task<bool> Validate(ICallContext context, ControlObjects controlObjects)
        {
            ClearResult();

            try
            {
                await controlObjects.UI.SynchronizationContext;
                var sheet = context.RunningApp.Document.AsWorkbook().GetSheet(controlObjects.DataStorage.StorageContainerName);
                if (sheet != null && sheet.TryGetIsProtected())
                {
                    LogHelper.Error("HandleWorkbookOpen -> control sheet is protected");
                    controlObjects.DataErrorsAPI.Add(new DataError(DataErrorType.ProtectedControlSheet, context.FilePath, controlObjects.DataStorage.StorageContainerName, "")
                    {
                        Resolver = this,
                    });
                    return false;
                }

                return true;
            }
            catch (Exception exp)
            {
                // A failure is logged and falls through to return true, so an exception adds no
                // error and does not fail validation.
                DotNetUtils.ExceptionUtils.LogExceptionError(exp, "ProtectedSheet");
            }
            return true;
        }

        public override bool CanTryResolve(DataError err)
        {
            return true;
        }

        public override string Name => "Protected Sheet";

        public override string HelpString(DataError err)
        {
            return "Talvezo control sheet is protected and the configuration could not be saved.";
        }
    }
}
