using AddinInterfaces.Interfaces;
using AddinInterfaces.Models.Errors;
using System.Threading.Tasks;

namespace AddinExcelMenu.MenuHandlers.Errors.Abstracts
{
    /// <summary>
    /// Runs the resolution of one flagged error for the errors pane.
    /// </summary>
    public interface IErrorsHandler
    {
        Task<ErrorTestResult> DoMissingFunctionsOperation(ICallContext context, DataError error, bool useCacheForValidate = false);
    }
}
