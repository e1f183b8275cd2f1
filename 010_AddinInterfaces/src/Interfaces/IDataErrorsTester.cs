/*
 * Runs all error checks, or one by name, and looks up a resolver by name.
 */
using AddinInterfaces.Models.Errors;
using System.Threading.Tasks;

namespace AddinInterfaces.Interfaces
{
    public interface IDataErrorsTester
    {
        Task<bool> RunAll(ICallContext context, bool isFileOpening);

        Task<ErrorTestResult> ValidateByName(ICallContext context, string name);

        IDataErrorResolver GetByName(string name);

    }
}
