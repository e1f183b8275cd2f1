/*
 * Registers under "ConflictingAddins", a handler that resolves nothing and is left out of
 * file-open runs. Validate only clears the result on the UI context and reports success. Its main
 * content is HelpString, which tells the user to remove one of two installed add-ins and reload
 * Excel.
 */
namespace AddinErrorsManager.ErrorHandlers
{
    using AddinInterfaces.Interfaces;
    using AddinInterfaces.Models;
    using AddinInterfaces.Models.Errors;
    using System;
    using Talvezo.DotNet.WinUtils;
    using System.Threading.Tasks;

    [ErrorHandlerAtt(Name = "ConflictingAddins")]
    public class ConflictingAddins : ErrorHandlerBase
    {
        public override async Task<bool> TryResolve(ICallContext context, ControlObjects controlObjects, DataError err, ConfirmOperation confirmOperation = null)
        {
            // Consistent with CanTryResolve returning false: no attempt is made.
            ClearResult();
            await controlObjects.UI.SynchronizationContext;
            return false;
        }
        public override async Task<bool> Validate(ICallContext context, ControlObjects controlObjects)
        {
            ClearResult();
            await controlObjects.UI.SynchronizationContext;
            return true;
        }
        public override bool CanTryResolve(DataError err)
        {
            return false;
        }

        public override bool IsSelectable => true;

        /// <summary>
        /// Skipped by RunAll when isFileOpening is true; a full RunAll or ValidateByName still runs
        /// it.
        /// </summary>
        public override bool RunOnFileOpen => false;

        /// <summary>
        /// The text ignores err, so every error of this kind gets the same message.
        /// </summary>
        public override string HelpString(DataError err) =>
$"It looks like you have both the TalveZo COM add-in and the TalveZo Office JS add-in installed. Running both simultaneously may cause unexpected issues." +
"\r\n\r\nTo continue, remove one of them and reload Excel. If your organization installed it for you, your IT admin has to remove it - contact TalveZo support if you are not sure.";

        public override string Name => "Conflicting add-ins";
    }
}
