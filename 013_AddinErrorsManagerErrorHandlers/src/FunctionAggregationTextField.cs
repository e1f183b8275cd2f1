/*
 * Handles errors whose Id packs a function's numeric ID and name separated by one space, such as
 * "42 Revenue". TryResolve does not change the function itself. It parses the Id, shows a modal
 * FunctionErrorHandling form with the fixed TextFieldErrorMessage, and fails if parsing fails or
 * the user cancels. HelpString uses the same parsing to build its text. It falls back to the raw
 * Id when parsing fails.
 */
using AddinAPI;
using AddinAPI.Functions;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Errors;
using AddinUI;
using DotNetUtils;
using Talvezo.DotNet.WinUtils;
using System;
using System.Text;
using System.Threading.Tasks;

namespace AddinErrorsManager.ErrorHandlers
{
	/// <summary>
	/// Handles the scenario where a function uses a text field to save its value.
	/// </summary>
	[ErrorHandlerAtt(Name = "FunctionAggregationTextField")]
	public class FunctionAggregationTextField : ErrorHandlerBase
	{
		/// <summary>
		/// Message text for the form, split around the link. The {functionName} and {functionId}
		/// placeholders are left unfilled here; the form gets the parsed ID and name as separate
		/// arguments.
		/// </summary>
		private static readonly FunctionErrorMessage TextFieldErrorMessage = new FunctionErrorMessage
		{
			MessageBeforeLink = "Function {functionName} (ID {functionId}) currently uses a text field as its value. To resolve the issue, please ",
			LinkText = "edit the function",
			MessageAfterLink = " to use a numeric field and set a default aggregation field."
		};

		public override async Task<bool> TryResolve(ICallContext context, ControlObjects controlObjects, DataError err, ConfirmOperation confirmOperation = null)
		{
			// Awaits the UI synchronization context first, so clearing the result and showing the
			// modal dialog happen after that switch.
			await controlObjects.UI.SynchronizationContext;
			ClearResult();

			// A parse failure or a cancelled dialog ends with false, without reading Result.
			if (GetErrorWindow(context, controlObjects, err) == false)
			{
				return false;
			}

			return Result.Success;
		}

		private bool GetErrorWindow(ICallContext context, ControlObjects controlObjects, DataError err)
		{
			// An Id that does not parse, such as "abc", stops here before any form is created.
			if(!TryParseComposite(err.Id, out var function))
			{
				return false;
			}

			var errorForm = new FunctionErrorHandling(function.Item1, function.Item2, TextFieldErrorMessage)
			{
				Context = context,
				ControlObjects = controlObjects
			};

			// Disposes the form once the modal dialog returns.
			using (errorForm)
			{
				var dialogResult = errorForm.ShowDialog();
				// Only Cancel counts as failure; any other dialog result leads to true.
				if (dialogResult == System.Windows.Forms.DialogResult.Cancel)
				{
					LogHelper.Info($"User cancelled function text field error dialog.");
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// Needs exactly two space-separated parts with an integer first. "42 Revenue" gives (42,
		/// "Revenue"). "12 Net Sales" has three parts and fails, so names containing spaces are
		/// rejected.
		/// </summary>
		private bool TryParseComposite(string composite, out (int functionId, string functionName) function)
		{
			// The out value is set to (-1, null) before any check, so every false return leaves it
			// there.
			function = (-1, null);
			if (string.IsNullOrEmpty(composite))
			{
				return false;
			}

			var split = composite.Split(' ');
			if (split.Length != 2)
			{
				return false;
			}

			if(!int.TryParse(split[0], out var functionId))
			{
				return false;
			}

			function = (functionId, split[1]);
			return true;
		}

		public override async Task<bool> Validate(ICallContext context, ControlObjects controlObjects)
		{
			await controlObjects.UI.SynchronizationContext;
			ClearResult();

			try
			{
				// We don't need to validate this error since we'll catch it with the missing / deleted functions
				// rules. If this error still exist, we'll have 2 modals for the same resolution
				return true;
			}
			catch (Exception ex)
			{
				ex.LogExceptionError($"{nameof(FunctionAggregationTextField)}.{nameof(Validate)}");
			}

			return true;
		}

		/// <summary>
		/// Always true, even when the Id cannot be parsed; TryResolve then returns false.
		/// </summary>
		public override bool CanTryResolve(DataError err)
		{
			return true;
		}

		public override string HelpString(DataError err)
		{
			var stringBuilder = new StringBuilder();
			// For Id "7 Cost" the text starts "Function Cost (ID 7)"; for an unparseable Id the
			// raw Id is shown instead.
			if (TryParseComposite(err.Id, out var function))
			{
				stringBuilder.Append($"Function {function.functionName} (ID {function.functionId}) currently uses a text field as its value. ");
			}
			else
			{
				stringBuilder.Append($"Function (ID {err.Id}) currently uses a text field as its value. ");
			}

			stringBuilder.Append("To resolve the issue, please edit the function to use a numeric field and set a default aggregation field.");
			return stringBuilder.ToString();
		}

		public override string Name => "Aggregation Text Field Error";

		public override bool IsSelectable => true;
	}
}
