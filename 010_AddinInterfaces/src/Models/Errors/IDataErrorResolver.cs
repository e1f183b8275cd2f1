using AddinInterfaces.Interfaces;
using System.Threading.Tasks;

namespace AddinInterfaces.Models.Errors
{
    /// <summary>
    /// One check that can be run by IDataErrorsTester.
    /// </summary>
    public interface IDataErrorResolver
    {
        /// <summary>
        /// Looks for the error in the file and reports what it finds through DataErrorsAPI; Result holds the outcome.
        /// </summary>
        Task<bool> Validate(ICallContext context, ControlObjects controlObjects);

        /// <summary>
        /// Tries to fix the error (all of its kind when err is null); Result holds the outcome.
        /// </summary>
        Task<bool> TryResolve(ICallContext context, ControlObjects controlObjects, DataError err = null, ConfirmOperation confirmOperation = null);

        ErrorTestResult Result { get; set; }

        /// <summary>Starts a new Result before a check whose outcome is read afterwards.</summary>
        void ClearResult();

        /// <summary>
        /// When set, Validate reports from what the last full scan found instead of scanning again.
        /// </summary>
        bool UseCacheForValidate { get; set; }

        /// <summary>
        /// A resolution that changed the file's functions or tables needs a refresh afterwards.
        /// </summary>
        bool NeedPostRefresh { get; }

        /// <summary>
        /// Decides whether this check is included in the run done when a file opens.
        /// </summary>
        bool RunOnFileOpen { get; }

        /// <summary>
        /// The text that tells the user what the error means and how to fix it.
        /// </summary>
        string HelpString(DataError err);

        /// <summary>Whether TryResolve can fix this error (the errors pane resolves it on a double-click).</summary>
        bool CanTryResolve(DataError err);

        /// <summary>Whether the error's cell is selected when the user double-clicks it in the errors pane.</summary>
        bool IsSelectable { get; }
    }
}
