/*
 * Describes a filter that can no longer be found. It offers no automatic resolve; instead it gives
 * the user a help message that carries the error Id, plus a short friendly code. TryResolve and
 * Validate only clear the result and switch to the UI context.
 */
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Errors;
using System;
using Talvezo.DotNet.WinUtils;
using System.Threading.Tasks;

namespace AddinErrorsManager.ErrorHandlers
{
    [ErrorHandlerAtt(Name = "FilterError")]
    public class FilterError : ErrorHandlerBase
    {
        public override async Task<bool> TryResolve(ICallContext context, ControlObjects controlObjects, DataError err, ConfirmOperation confirmOperation = null)
        {
            ClearResult();
            await controlObjects.UI.SynchronizationContext;
            // No resolving work is done here, so this returns whatever ClearResult left in Result.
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
                // Exceptions from clearing or from switching context are logged and swallowed, and
                // the method returns true regardless.
                DotNetUtils.ExceptionUtils.LogExceptionError(ex, "FilterError");
            }
            return true;
        }

        public override bool CanTryResolve(DataError err)
        {
            // Always false, so callers that check this are not invited to try an automatic resolve
            // for this error.
            return false;
        }

        public override string Name => "Filter error";

        public override string HelpString(DataError err)
        {
            // The error Id is included so the user can tell which filter is meant. The error offers
            // no resolve (CanTryResolve), so the user is pointed at Manage Filters.
            return $"(Id:{err.Id}). Filter can’t be found. It may have been deleted or you don’t have permission for it. Remove it from the ribbon in Manage Filters.";
        }

        public override string FriendlyCode(DataError err)
        {
            return "Filter not found";
        }
    }
}
