/*
 * Handles a general Excel error by saving the workbook, then rerunning a schema-and-data refresh
 * with the adding of missing functions switched off. TryResolve reports failure when the save
 * fails; otherwise it returns the Success flag of Result after the refresh. Validate only resets
 * the result and returns to the UI context, and every error is accepted for resolving.
 */
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Errors;
using AddinInterfaces.Models.Refresh;
using DotNetUtils;
using System;
using Talvezo.DotNet.WinUtils;
using System.Threading.Tasks;

namespace AddinErrorsManager.ErrorHandlers
{
    [ErrorHandlerAtt(Name = "ExcelGeneralError")]
    public class ExcelGeneralError : ErrorHandlerBase
    {
        public override async Task<bool> TryResolve(ICallContext context, ControlObjects controlObjects, DataError err, ConfirmOperation confirmOperation = null)
        {
            // Resets the shared Result before this attempt, so no outcome from an earlier call
            // leaks into the value returned at the end.
            ClearResult();
            // Save the File without validations.
            if (!context.RunningApp.Save())
            {
                LogHelper.Error($"Failed to save the file {context.FilePath}");
                return false;
            }

            // Avoid adding new functions while resolving an Excel error, which may fail when the error is not related to the function.
            if (context.Param is RefreshContextParams)
            {
                ((RefreshContextParams)context.Param).AddMissingFunctions = false;
            }
            else
            {
                // When Param holds another type or is null, it is replaced outright, so any
                // earlier parameters are dropped for this refresh.
                context.Param = new RefreshContextParams { AddMissingFunctions = false };
            }

            var testResult = Result;
            testResult.Success = await controlObjects.WP.RefreshSchemasAndData(context, null).ConfigureAwait(false);
            testResult = null;
            // The refresh was awaited with ConfigureAwait(false), so this brings execution back to
            // the UI context before the result is read.
            await controlObjects.UI.SynchronizationContext;

            return Result.Success;
        }

        public override async Task<bool> Validate(ICallContext context, ControlObjects controlObjects)
        {
            try
            {
                ClearResult();
                await controlObjects.UI.SynchronizationContext;
            }
            catch (Exception ex)
            {
                // Failures are only logged, and Validate reports true either way.
                DotNetUtils.ExceptionUtils.LogExceptionError(ex, "ExcelGeneralError");
            }
            return true;
        }

        public override bool CanTryResolve(DataError err)
        {
            return true;
        }

        public override string Name => "Excel error";

        public override string HelpString(DataError err)
        {
            return "An Excel error (0x800AC472/0x800401A8) occurred." +
                "Please try to 'Save' and 'Reload' the file. It the does not help, please restart Excel.";
        }
    }
}
