/*
 * Detects a protected workbook and tries to unprotect it with a password the user types. Validate
 * runs on the UI synchronization context and, when the active workbook is protected, adds a
 * ProtectedWorkbook data error that points back to this handler. TryResolve gets a password
 * through GetPassword, calls Unprotect with it and, if the workbook then reads as unprotected,
 * clears all errors of that type for the file. An exception during the attempt becomes a failed
 * Result that carries its message.
 */
using AddinAPI.Password;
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
    [ErrorHandlerAtt(Name = "ProtectedWorkbook")]
    public class ProtectedWorkbook : ErrorHandlerBase
    {
        public override async Task<bool> TryResolve(ICallContext context, ControlObjects controlObjects, DataError err, ConfirmOperation confirmOperation = null)
        {
            ClearResult();
            await controlObjects.UI.SynchronizationContext;

            var workbook = context.RunningApp.Document.AsWorkbook();
            try
            {
                string pass;
                // A cancelled dialog ends the attempt with false and leaves Result as ClearResult
                // set it, with no error message.
                if (!GetPassword(context, controlObjects, out pass))
                {
                    return false;
                }

                workbook.Unprotect(pass);

                // Success comes from checking IsProtected again after the call, not from Unprotect
                // itself.
                Result.Success = !workbook.IsProtected();
                if (Result.Success)
                {
                    controlObjects.DataErrorsAPI.ClearAllForType(context.FilePath, DataErrorType.ProtectedWorkbook);
                }
            }
            catch (Exception ex)
            {
                // The message is kept in Result.Error so the caller can show why unprotecting
                // failed.
                Result.Success = false;
                Result.Error = ex.Message;
            }

            return Result.Success;
        }

        /// <summary>
        /// Returns false when the dialog closes with anything other than OK. Otherwise it copies
        /// ReturnPassword out before the using block disposes the dialog.
        /// </summary>
        private bool GetPassword(ICallContext context, ControlObjects controlObjects, out string password)
        {
            password = null;
            using (PasswordInput otpInputWindow = new PasswordInput()
            {
                Context = context,
                ControlObjects = controlObjects,
            })
            {
                if (otpInputWindow.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                {
                    LogHelper.Info("User cancelled password dialog.");
                    return false;
                }
                password = otpInputWindow.ReturnPassword;
            }
            return true;
        }

        public override async Task<bool> Validate(ICallContext context, ControlObjects controlObjects)
        {
            ClearResult();

            try
            {
                await controlObjects.UI.SynchronizationContext;
                var workbook = context.RunningApp.Document.AsWorkbook();

                if (workbook.IsProtected())
                {
                    LogHelper.Error("HandleWorkbookOpen -> protected workbook");
                    // Unlike the control-sheet error, this one is keyed only by file path, because
                    // it concerns the whole workbook.
                    controlObjects.DataErrorsAPI.Add(new DataError(DataErrorType.ProtectedWorkbook, context.FilePath, "")
                    {
                        Resolver = this,
                    });
                    return false;
                }

                return true;
            }
            catch (Exception exp)
            {
                // An exception is only logged; validation still reports true and adds no error.
                DotNetUtils.ExceptionUtils.LogExceptionError(exp, "ProtectedWorkbook");
            }
            return true;
        }

        public override bool NeedPostRefresh => true;

        public override string Name => "Protected Workbook";

        public override bool CanTryResolve(DataError err)
        {
            return true;
        }

        public override string HelpString(DataError err)
        {
            return "This workbook is protected. You don’t have access to perform actions. Please click the review tab to unprotect your workbook.";
        }
    }
}
