/*
 * Common base for error handlers that implements IDataErrorResolver. Subclasses must supply
 * resolution, validation, help text and a name, and they inherit defaults for the help action, the
 * flags and the display text. Result holds the outcome of the latest run and stays null until
 * ClearResult or its setter assigns it.
 */
using System.Threading.Tasks;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Errors;
using ExcelExtensions;

namespace AddinErrorsManager.ErrorHandlers
{
    public abstract class ErrorHandlerBase : IDataErrorResolver
    {
        public abstract Task<bool> TryResolve(ICallContext context, ControlObjects controlObjects, DataError err, ConfirmOperation confirmOperation = null);
        public abstract Task<bool> Validate(ICallContext context, ControlObjects controlObjects);
        public abstract bool CanTryResolve(DataError err);
        public abstract string HelpString(DataError err);
        public abstract string Name
        {
            get;
        }

        public virtual Task DoHelpAction(ICallContext context, ControlObjects controlObjects, DataError err)
        {
            return Task.CompletedTask;
        }

        public virtual bool UseHelpAction(DataError err)
        {
            return false;
        }

        public virtual string HelpActionLabel(DataError err)
        {
            return "Help";
        }

        public virtual string FriendlyCode(DataError err)
        {
            // A null error gives an empty string; any other error gives its own ErrorInfo.
            return (err is null) ? "" : err.ErrorInfo;
        }

        public virtual string DisplayName(DataError err)
        {
            return Name;
        }

        public virtual bool IsSelectable => false;
        public virtual bool NeedPostRefresh => false;
        public bool UseCacheForValidate { get; set; }
        /// <summary>
        /// Replaces Result with a new instance rather than resetting its fields, so anyone holding
        /// the previous object keeps its values.
        /// </summary>
        public void ClearResult()
        {
            Result = new ErrorTestResult();
        }
        public virtual bool RunOnFileOpen => true;
        public ErrorTestResult Result { get; set; }
    }
}
