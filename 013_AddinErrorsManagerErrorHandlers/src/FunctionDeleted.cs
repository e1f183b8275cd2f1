/*
 * Handles a deleted function, with no automatic fix. TryResolve always returns false and
 * CanTryResolve is false. HelpString tells the user to remove or update the formula, naming the
 * error's location when one is present. Validate reports true after clearing the result.
 */
using System;
using System.Threading.Tasks;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Errors;
using DotNetUtils;
using Talvezo.DotNet.WinUtils;

namespace AddinErrorsManager.ErrorHandlers
{
	[ErrorHandlerAtt(Name = "FunctionDeleted")]
	public class FunctionDeleted : ErrorHandlerBase
	{
		public override async Task<bool> TryResolve(ICallContext context, ControlObjects controlObjects, DataError err, ConfirmOperation confirmOperation = null)
		{
			await controlObjects.UI.SynchronizationContext;
			ClearResult();
			return false;
		}

		public override async Task<bool> Validate(ICallContext context, ControlObjects controlObjects)
		{
			await controlObjects.UI.SynchronizationContext;
			ClearResult();

			return true;
		}

		public override bool CanTryResolve(DataError err) => false;
		
		public override bool IsSelectable => true;
		
		public override string HelpString(DataError err)
		{
			// The null-conditional lets a null error fall through to the generic message.
			string location = err?.Location;
			// Empty or whitespace-only locations also use the generic text; location "Sheet1!B4"
			// gives "Deleted function detected in Sheet1!B4."
			if (string.IsNullOrWhiteSpace(location))
			{
				return "Deleted function detected. Please remove or update the formula.";
			}

			return $"Deleted function detected in {location}. Please remove or update the formula.";
		}

		public override string Name => "Function deleted";
	}
}
