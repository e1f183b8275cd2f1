using AddinInterfaces.Interfaces;
using System.Threading.Tasks;

namespace AddinInterfaces.Models.Errors
{
    /// <summary>
    /// One check that can be run by IDataErrorsTester.
    /// </summary>
    public interface IDataErrorResolver
    {
        Task<ErrorTestResult> Validate(ICallContext context);

        /// <summary>
        /// Decides whether this check is included in the run done when a file opens.
        /// </summary>
        bool RunOnFileOpen { get; }

        /// <summary>
        /// The text that tells the user what the error means and how to fix it.
        /// </summary>
        string HelpString(DataError err);
    }
}
