using ExcelExtensions;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Errors;
using DotNetUtils;
using Talvezo.DotNet.WinUtils;
using System;
using System.Threading.Tasks;

namespace AddinErrorsManager.ErrorHandlers
{
	/// <summary>
	/// Handles the scenario where user leaves a function with a syntax error such as i,,e where there is double comma without anything between them
	/// </summary>
	[ErrorHandlerAtt(Name = "FunctionSyntax")]
	public class FunctionSyntax : ErrorHandlerBase
	{
		public override async Task<bool> TryResolve(ICallContext context, ControlObjects controlObjects, DataError err, ConfirmOperation confirmOperation = null)
		{
			await controlObjects.UI.SynchronizationContext;
			ClearResult();
			          
            try
            {                
                var wb = context.RunningApp.Document.AsWorkbook();
                Microsoft.Office.Interop.Excel.Worksheet sheet = wb.Sheets[err.Sheet];
                // When the sheet lookup yields null nothing is changed and the result stays as
                // ClearResult left it.
                if (sheet != null)
                {
                    var cell = sheet.GetCell(err.Address);
                    string formula = cell.Formula.ToString();
					var functionSeparator = ExcelExtensions.ExcelExtensions.GetFunctionsSeparator();
                    // Collapses every doubled separator, using the locale's list separator rather
                    // than a literal comma, so a formula like a,,b becomes a,b.
                    cell.Formula = formula.ReplaceCaseInsensitive($"{functionSeparator}{functionSeparator}", $"{functionSeparator}");
                    // Success is set before clearing so a throw from ClearForId is reported as a
                    // failure by the catch.
                    Result.Success = true;
                    controlObjects.DataErrorsAPI.ClearForId(context.FilePath, err.TicketId);
                }
            }
            catch (Exception ex)
            {
                // Any failure reading or writing the cell is reported through Result instead of
                // thrown to the caller.
                Result.Error = ex.Message;
                Result.Success = false;
            }

			return Result.Success;
		}

        public override async Task<bool> Validate(ICallContext context, ControlObjects controlObjects)
        {
			await controlObjects.UI.SynchronizationContext;
			ClearResult();

			// Always valid, so this error never raises a duplicate modal alongside the missing or
			// deleted function rules.
			try
	        {
		        // We don't need to validate this error since we'll catch it with the missing / deleted functions
		        // rules. If this error still exist, we'll have 2 modals for the same resolution
		        return true;
	        }
	        catch (Exception ex)
	        {
		        ex.LogExceptionError(nameof(FunctionSyntax));
	        }
        
	        return true;
        }
		
		public override bool CanTryResolve(DataError err) => true;
		
		public override bool IsSelectable => true;
		
		public override string HelpString(DataError err) => $"(Id:{err.Id}). Please note you have double commas (,,) in your function. Please fix it by clicking on the Resolve button.";
		public override string Name => "Function syntax error";
		public override string FriendlyCode(DataError err) => "Invalid Syntax";
	}
}
