/*
 * Handles a function that has no default aggregation field. The error Id carries the function id
 * and the function name, separated by a single space. TryResolve parses it and, on the UI context,
 * shows a FunctionErrorHandling dialog so the user can edit the function. It reports failure when
 * parsing fails or the dialog is cancelled. HelpString uses the same parse to name the function
 * and falls back to the raw Id.
 */
using System;
using Talvezo.DotNet.WinUtils;
using System.Text;
using System.Threading.Tasks;
using AddinAPI.Functions;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Errors;
using DotNetUtils;

namespace AddinErrorsManager.ErrorHandlers
{
    [ErrorHandlerAtt(Name = "FunctionAggregation")]
    public class FunctionAggregation : ErrorHandlerBase
    {
        public override async Task<bool> TryResolve(ICallContext context,
        ControlObjects controlObjects, DataError err, ConfirmOperation confirmOperation = null)
        {
            ClearResult();
            await controlObjects.UI.SynchronizationContext;
            // The dialog is shown only after switching to the UI context, because it is a Windows
            // Forms window.
            if (!GetErrorWindow(context, controlObjects, err))
            {
                return false;
            }

            return Result.Success;
        }

        /// <summary>
        /// A shared, read-only message passed to every dialog. The {functionName} and {functionId}
        /// tokens are plain text in this string, not C# interpolation.
        /// </summary>
        private static readonly FunctionErrorMessage AggregationErrorMessage = new FunctionErrorMessage
        {
            MessageBeforeLink = "No default aggregation field is set for function {functionName}, Id {functionId}. To resolve this issue please edit the function ",
            LinkText = "here",
            MessageAfterLink = "."
        };

        private bool GetErrorWindow(ICallContext context, ControlObjects controlObjects, DataError err)
        {
            if (!TryParseComposite(err.Id, out var function))
            {
                return false;
            }

            using (var errorHandling = new FunctionErrorHandling(function.functionId, function.functionName, AggregationErrorMessage)
            {
                Context = context,
                ControlObjects = controlObjects
            })
            {
                // Only Cancel counts as failure, and any other dialog result returns true. The
                // using block disposes the dialog once it closes.
                if (errorHandling.ShowDialog() == System.Windows.Forms.DialogResult.Cancel)
                {
                    DotNetUtils.LogHelper.Info("User cancelled function error dialog.");
                    return false;
                }
            }
            return true;
        }

        private bool TryParseComposite(string composite, out (int functionId, string functionName) function)
        {
            // The out value is set first, so it is defined on every false return.
            function = (-1, null);
            if (string.IsNullOrEmpty(composite))
            {
                return false;
            }
            var split = composite.Split(' ');
            // Exactly two parts are required. "42 Sales" gives (42, "Sales"), while a name
            // containing a space, such as "42 Net Sales", yields three parts and fails.
            if (split.Length != 2)
            {
                return false;
            }

            // A non-numeric first part, such as "x Sales", fails here and leaves function at (-1,
            // null).
            if (!int.TryParse(split[0], out int fid))
            {
                return false;
            }
            function.functionId = fid;
            function.functionName = split[1];
            return true;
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
                ExceptionUtils.LogExceptionError(ex, "ExcelGeneralError");
            }
            return true;
        }

        public override bool CanTryResolve(DataError err)
        {
            return true;
        }

        public override string HelpString(DataError err)
        {
            var sb = new StringBuilder();
            sb.Append("No default aggregation field is set for ");
            if (TryParseComposite(err.Id, out var function))
            {
                sb.Append(string.Format("function {0}, Id {1}.\n", function.functionName, function.functionId));
            }
            else
            {
                // Ids that fail to parse are shown as they are, so the user still sees the raw
                // value.
                sb.Append($"function, Id {err.Id}. \n");
            }
            sb.Append("Edit the function and add an aggregation field to resolve the issue.");
            return sb.ToString();
        }

        public override string Name => "Aggregation Error";

        public override bool IsSelectable => true;
    }
}
