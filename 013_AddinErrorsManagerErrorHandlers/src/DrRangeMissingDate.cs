/*
 * Registers under "DrRangeMissingDate", a handler whose Validate clears the result on the UI
 * context and returns true, logging any exception and still returning true. It never resolves
 * anything; HelpString builds its message from the error's location.
 */
namespace AddinErrorsManager.ErrorHandlers
{
    using AddinInterfaces.Interfaces;
    using AddinInterfaces.Models;
    using AddinInterfaces.Models.Errors;
    using DotNetUtils;
    using System;
    using Talvezo.DotNet.WinUtils;
    using System.Threading.Tasks;

    [ErrorHandlerAtt(Name = "DrRangeMissingDate")]
    public class DrRangeMissingDate : ErrorHandlerBase
    {
        public override async Task<bool> TryResolve(ICallContext context, ControlObjects controlObjects, DataError err, ConfirmOperation confirmOperation = null)
        {
            // Fits CanTryResolve returning false: the result is cleared and false returned.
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
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, "Validate");
            }
            return true;
        }
        public override bool CanTryResolve(DataError err)
        {
            return false;
        }

        public override bool IsSelectable => true;

        /// <summary>
        /// For example, a Location of "B4" gives "DR.RANGE formula in cell B4 is missing a date
        /// reference..."; a null Location concatenates as an empty string.
        /// </summary>
        public override string HelpString(DataError err) => "DR.RANGE formula in cell " + err.Location + " is missing a date reference. Please add a date to the formula";

        public override string Name => "DR.RANGE missing date";
    }
}
