/*
 * Handles a currency that is missing from the table, with no automatic fix. CanTryResolve is false
 * and TryResolve always returns false after clearing the result on the UI context. The user only
 * gets the fixed Message as help, and Validate reports true without checking anything.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using AddinAPI.Functions;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Errors;
using AddinUI;
using DotNetUtils;
using Talvezo.DotNet.WinUtils;

namespace AddinErrorsManager.ErrorHandlers
{
	[ErrorHandlerAtt(Name = "FunctionCurrencyMissing")]
	public class FunctionCurrencyMissing : ErrorHandlerBase
	{
		public const string Message = "The selected currency is missing from the table. Please select another currency";
		
		public override async Task<bool> TryResolve(ICallContext context, ControlObjects controlObjects, DataError err, ConfirmOperation confirmOperation = null)
		{
			await controlObjects.UI.SynchronizationContext;
			ClearResult();
						
			// Resolution is left to the user, who must pick another currency.
			return false;
		}

        public override async Task<bool> Validate(ICallContext context, ControlObjects controlObjects)
        {
	        await controlObjects.UI.SynchronizationContext;
			ClearResult();

			return true;
        }

		/// <summary>
		/// False for every error, so no error is marked as automatically fixable.
		/// </summary>
		public override bool CanTryResolve(DataError err) => false;
		
		public override bool IsSelectable => true;
		
		public override string HelpString(DataError err) => Message;
		public override string Name => "Currency not available";
    }
}
