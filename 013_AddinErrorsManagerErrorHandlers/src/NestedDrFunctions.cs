/*
 * Handles the nested DR function warning, which has no detection step of its own. Validate only
 * resets the result and moves to the UI thread, so it never reports errors. TryResolve opens
 * NestedParametersForm modally with the call context and control objects, then returns
 * Result.Success as it stands once the dialog closes.
 */
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Errors;
using AddinMenu.MenuHandlers;
using DotNetUtils;
using Talvezo.DotNet.WinUtils;
using System;
using System.Threading.Tasks;

namespace AddinErrorsManager.ErrorHandlers
{
    [ErrorHandlerAtt(Name = "NestedDrFunctions")]
    public class NestedDrFunctions : ErrorHandlerBase
    {

        public override async Task<bool> TryResolve(ICallContext context, ControlObjects controlObjects, DataError err, ConfirmOperation confirmOperation = null)
        {
            ClearResult();
            await controlObjects.UI.SynchronizationContext;

            NestedParametersForm _form = new NestedParametersForm();
            _form.Context = context;
            _form.ControlObjects = controlObjects;
            // The DialogResult is ignored, so the outcome comes only from Result.Success.
            _form.ShowDialog();
            return Result.Success;
        }

        public override async Task<bool> Validate(ICallContext context, ControlObjects controlObjects)
        {
            try
            {
                ClearResult();
                await controlObjects.UI.SynchronizationContext;
                return true;
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, "DynamicRangeEmptyData");
            }

            return true;
        }
        /// <summary>
        /// Returns true without inspecting err, so every error of this type counts as resolvable.
        /// </summary>
        public override bool CanTryResolve(DataError err)
        {
            return true;
        }

        public override bool IsSelectable => true;

        public override string HelpString(DataError err)
        {
            return $"Using operations like ‘Average’ or ‘Count Unique’ with DR.Include in your formula may lead to unexpected results.";
        }

        public override string Name => "Formula configuration";
    }
}
