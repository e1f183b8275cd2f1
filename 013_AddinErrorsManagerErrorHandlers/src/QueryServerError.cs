/*
 * Represents a server-side query failure that cannot be fixed from here. Validate only resumes on
 * the UI synchronization context and reports true, adding no errors. TryResolve returns false and
 * CanTryResolve rules out any resolution, while IsSelectable lets the error be chosen.
 */
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Errors;
using Talvezo.DotNet.WinUtils;
using System.Threading.Tasks;

namespace AddinErrorsManager.ErrorHandlers
{
    [ErrorHandlerAtt(Name = "QueryServerError")]
    public class QueryServerError : ErrorHandlerBase
    {
        public override async Task<bool> TryResolve(ICallContext context, ControlObjects controlObjects, DataError err, ConfirmOperation confirmOperation = null)
        {
            ClearResult();
            await controlObjects.UI.SynchronizationContext;

            // Nothing is attempted, so Result keeps the state ClearResult gave it.
            return false;
        }

        public override async Task<bool> Validate(ICallContext context, ControlObjects controlObjects)
        {
            ClearResult();

            try
            {
                await controlObjects.UI.SynchronizationContext;
            }
            catch (System.Exception exp)
            {
                // The log label combines the runtime type name with Validate, so a subclass logs
                // under its own name.
                DotNetUtils.ExceptionUtils.LogExceptionError(exp, $"{this.GetType().Name}.Validate");
            }
            return true;
        }

        public override bool CanTryResolve(DataError err)
        {
            return false;
        }

        public override bool IsSelectable => true;  

        public override string Name => "Server error";

        public override string HelpString(DataError err)
        {
            return "We are unable to retrieve the result for this query. Please refine your query. If the problem persists, please contact support team.";
        }
    }
}
