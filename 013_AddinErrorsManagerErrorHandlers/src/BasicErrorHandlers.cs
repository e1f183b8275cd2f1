/*
 * Error handlers for an Excel add-in, each tagged with an ErrorHandlerAtt name and supplying a
 * display name, help text and sometimes a friendly code for a DataError. Most handlers resolve
 * nothing. Their TryResolve and Validate clear the previous result, await the UI synchronization
 * context, and log any exception instead of rethrowing it. LotusCompatibility is the exception:
 * its Validate scans every worksheet and adds one DataError per affected sheet to
 * controlObjects.DataErrorsAPI, with the error's Resolver set to the handler. The two abstract
 * bases build status cards. The first takes its help text from MetricStatusCards. The second looks
 * up its header and description in MetricErrorCatalog by resolver name when it is constructed.
 */
using DotNetUtils;
using Talvezo.DotNet.WinUtils;
using ExcelExtensions;
using Microsoft.Office.Interop.Excel;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Errors;
using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace AddinErrorsManager.ErrorHandlers
{
    [ErrorHandlerAtt(Name = "GenericAPIError")]
    public class GenericAPIError : ErrorHandlerBase
    {
        /// <summary>
        /// Reports Result.Success after ClearResult, so it returns whatever success state the
        /// cleared result holds. An exception while clearing or awaiting is logged under
        /// "GenericAPIError" and still falls through to the same return.
        /// </summary>
        public override async Task<bool> TryResolve(ICallContext context, ControlObjects controlObjects,
            DataError err, ConfirmOperation confirmOperation = null)
        {
            // ClearResult runs before the await, so the result is reset even if awaiting the UI
            // context throws.
            try
            {
                ClearResult();
                await controlObjects.UI.SynchronizationContext;
            }
            catch (Exception ex)
            {
                ex.LogExceptionError( "GenericAPIError");
            }

            return Result.Success;
        }


        /// <summary>
        /// Always returns true. A failure is only logged, so validation never blocks on this
        /// handler.
        /// </summary>
        public override async Task<bool> Validate(ICallContext context, ControlObjects controlObjects)
        {
            try
            {
                ClearResult();
                await controlObjects.UI.SynchronizationContext;
            }
            catch (Exception ex)
            {
                ex.LogExceptionError();
            }

            return true;
        }

        /// <summary>
        /// call embedded function if can resolve and if relevant:
        /// </summary>
        public override bool CanTryResolve(DataError err)
        {
            return false;
        }

        /// <summary>
        /// Null if not possible to resolve
        /// </summary>
        public override string HelpString(DataError err)
        {
            // With no HTTP result attached, only the generic internal-error text is possible. The
            // error Id is embedded so the user can quote it.
            if (err.MultiParamResultHttp == null)
            {
                return "(Id:" + err.Id + ").There is an internal error. Please try again or contact support.";
            }
            // Only 403 Forbidden gets the login/access advice. For example, a 404 result returns
            // err.ErrorInfo unchanged, which may itself be null.
            return err.MultiParamResultHttp.HttpCode == HttpStatusCode.Forbidden
                ? "(Id:" + err.Id + "). Please check that you are logged into Talvezo then check that you have access to the underlying data."
                : err.ErrorInfo;

        }

        public override string Name => "Server error";

        /// <summary>
        /// format err into requested string
        /// </summary>
        public override string FriendlyCode(DataError err)
        {
            // Mirrors HelpString's branching: only Forbidden replaces the base code with "No
            // permission to data". A missing HTTP result or any other status falls back to the
            // base formatting.
            if (err.MultiParamResultHttp == null)
            {
                return base.FriendlyCode(err);
            }
            return err.MultiParamResultHttp.HttpCode == HttpStatusCode.Forbidden
                        ? "No permission to data"
                        : base.FriendlyCode(err);
        }
    }

    [ErrorHandlerAtt(Name = "InvalidExcelReference")]
    public class InvalidExcelReference : ErrorHandlerBase
    {
        /// <summary>
        /// Unlike GenericAPIError, this returns a literal true rather than Result.Success, whether
        /// or not clearing or awaiting threw.
        /// </summary>
        public override async Task<bool> TryResolve(ICallContext context, ControlObjects controlObjects,
            DataError err, ConfirmOperation confirmOperation = null)
        {
            try
            {
                ClearResult();

                await controlObjects.UI.SynchronizationContext;
            }
            catch (Exception ex)
            {
                ex.LogExceptionError("InvalidExcelReference");
            }
            return true;
        }

        public override async Task<bool> Validate(ICallContext context, ControlObjects controlObjects)
        {
            try
            {
                ClearResult();

                await controlObjects.UI.SynchronizationContext;
            }
            catch (Exception ex)
            {
                ex.LogExceptionError("InvalidExcelReference");
            }

            return true;
        }

        /// <summary>
        /// call embedded function if can resolve and if relevant:
        /// </summary>
        public override bool CanTryResolve(DataError err)
        {
            return false;
        }
        /// <summary>
        /// Null if not possible to resolve
        /// </summary>
        public override string HelpString(DataError err)
        {
            // The same fixed text is returned for every error, and it never returns null despite
            // the summary. The hint about double-clicking relies on IsSelectable being true below.
            return "Your formula contains a reference to an empty/invalid cell. Double click on the item to select the cell in Excel to fix.";
        }

        public override string FriendlyCode(DataError err)
        {
            // Shows the raw ErrorInfo instead of base formatting, so a null ErrorInfo yields a
            // null code.
            return err.ErrorInfo;
        }

        public override string Name => "Empty cells";
        /// <summary>
        /// Marks the item as selectable, which the help text points users to for jumping to the
        /// offending cell.
        /// </summary>
        public override bool IsSelectable => true;
    }

    [ErrorHandlerAtt(Name = "LargeTable")]
    public class LargeTable : ErrorHandlerBase
    {
        /// <summary>
        /// Same shape as GenericAPIError.TryResolve: clear, await the UI context, log failures,
        /// then return Result.Success.
        /// </summary>
        public override async Task<bool> TryResolve(ICallContext context, ControlObjects controlObjects,
            DataError err, ConfirmOperation confirmOperation = null)
        {
            try
            {
                ClearResult();
                await controlObjects.UI.SynchronizationContext;
            }
            catch (Exception ex)
            {
                ex.LogExceptionError( "GenericAPIError");
            }

            return Result.Success;
        }


        /// <summary>
        /// Always returns true. Exceptions are logged under the "DynamicRangeEmptyData" tag.
        /// </summary>
        public override async Task<bool> Validate(ICallContext context, ControlObjects controlObjects)
        {
            try
            {
                ClearResult();
                await controlObjects.UI.SynchronizationContext;
            }
            catch (Exception ex)
            {
                ex.LogExceptionError("DynamicRangeEmptyData");
            }

            return true;
        }

        /// <summary>
        /// call embedded function if can resolve and if relevant:
        /// </summary>
        public override bool CanTryResolve(DataError err)
        {
            return false;
        }

        public override bool IsSelectable => true;

        /// <summary>
        /// Null if not possible to resolve
        /// </summary>
        public override string HelpString(DataError err)
        {
            // Fixed message for every error. FriendlyCode is not overridden, so the base
            // formatting applies.
            return "DR Table exceeds 1 million rows and surpasses Excel’s sheet limitation";

        } 
        
        public override string Name => "DR Table too large";

        
    }

    [ErrorHandlerAtt(Name = "LotusCompatibility")]
    public class LotusCompatibility : ErrorHandlerBase
    {
        public override async Task<bool> TryResolve(ICallContext context, ControlObjects controlObjects,
            DataError err, ConfirmOperation confirmOperation = null)
        {
            try
            {
                ClearResult();
                await controlObjects.UI.SynchronizationContext;
            }
            catch (Exception ex)
            {
                ex.LogExceptionError( "GenericAPIError");
            }

            return Result.Success;
        }


        /// <summary>
        /// The only handler here that inspects the workbook. It returns false when at least one
        /// sheet needs attention and true otherwise.
        /// </summary>
        public override async Task<bool> Validate(ICallContext context, ControlObjects controlObjects)
        {
            try
            {
                ClearResult();
                await controlObjects.UI.SynchronizationContext;
                // Tracked separately so that every flagged sheet still gets its own DataError
                // before the method reports failure.
                var foundLotusCompatibilityError = false;
                // The active document is converted to an Excel workbook through AsWorkbook, so the
                // loop below goes over Excel Worksheet objects.
                var book = context.RunningApp.Document.AsWorkbook();
                foreach (Worksheet sheet in book.Worksheets)
                {
                    // Either Lotus transition option on its own is enough to flag the sheet. For
                    // example, a sheet with only transition formula entry set is still reported.
                    if (sheet.TransitionFormEntry || sheet.TransitionExpEval)
                    {
                        foundLotusCompatibilityError = true;
                        // Resolver = this ties the new error back to this handler, and the sheet
                        // name is stored on it for HelpString to use. Errors are added as they are
                        // found, so a later exception still leaves the earlier ones in the list.
                        controlObjects.DataErrorsAPI.Add(new DataError(DataErrorType.LotusCompatibility,
                            context.FilePath, "", sheet.Name, "")
                        { Resolver = this });
                    }
                }

                return !foundLotusCompatibilityError;
            }
            catch (Exception ex)
            {
                // On exception the errors added so far remain, but the method falls through to
                // return true.
                ex.LogExceptionError("LotusCompatibility");
            }

            return true;
        }

        /// <summary>
        /// call embedded function if can resolve and if relevant:
        /// </summary>
        public override bool CanTryResolve(DataError err)
        {
            return false;
        }

        public override bool IsSelectable => true;

        public override string Name => "Lotus compatibility";

        /// <summary>
        /// Null if not possible to resolve
        /// </summary>
        public override string HelpString(DataError err)
        {
            // Builds a three-line message separated by CRLF and interpolates err.Sheet into the
            // second line. A null Sheet leaves that spot empty.
            return "Talvezo formulas can not function when Lotus compatibility options are active.\r\n" +
                   $"Please go to Excel Options->Advanced->Lotus compatibility for {err.Sheet} sheet.\r\n" +
                   "Uncheck 'Transition formula evaluation' and 'Transition formula entry' and press 'Reload' on TalveZo->Help menu.";
        }
    }

    /// <summary>
    /// Base for metric card-style error handlers. These are "cards" — selectable, but deliberately report
    /// nothing to resolve (CanTryResolve is false and TryResolve/Validate clear the result), preserving
    /// the status badge without offering a Fix button.
    /// </summary>
    public abstract class MetricStatusCardHandlerBase : ErrorHandlerBase
    {
        /// <summary>
        /// Completes synchronously with false, so callers awaiting it never leave the current
        /// context. This contrasts with the async handlers above, which await the UI context.
        /// </summary>
        public override Task<bool> TryResolve(ICallContext context, ControlObjects controlObjects, DataError err, ConfirmOperation confirmOperation = null)
        {
            ClearResult();
            return Task.FromResult<bool>(false);
        }

        /// <summary>
        /// Completes synchronously with true after clearing the result. Nothing is checked, so
        /// these cards never fail validation.
        /// </summary>
        public override Task<bool> Validate(ICallContext context, ControlObjects controlObjects)
        {
            ClearResult();
            return Task.FromResult<bool>(true);
        }

        /// <summary>
        /// call embedded function if can resolve and if relevant:
        /// </summary>
        public override bool CanTryResolve(DataError err)
        {
            return false;
        }

        public override bool IsSelectable => true;
    }

    [ErrorHandlerAtt(Name = "MetricProcessing")]
    public class MetricProcessing : MetricStatusCardHandlerBase
    {
        /// <summary>
        /// Uses null-conditional access, so a null err passes null subject and info to
        /// MetricStatusCards instead of throwing here.
        /// </summary>
        public override string HelpString(DataError err) => MetricStatusCards.Processing(err?.Subject, err?.ErrorInfo);

        public override string Name => "Metric is recalculating";
    }
    
    [ErrorHandlerAtt(Name = "MetricRefreshWarning")]
    public class MetricRefreshWarning : MetricStatusCardHandlerBase
    {
        /// <summary>
        /// Same pattern as MetricProcessing but with the refresh-warning wording from
        /// MetricStatusCards.
        /// </summary>
        public override string HelpString(DataError err) => MetricStatusCards.RefreshWarning(err?.Subject, err?.ErrorInfo);

        public override string Name => "Metric failed to refresh";
    }
    
    [ErrorHandlerAtt(Name = "MetricNotDrillable")]
    public class MetricNotDrillable : MetricStatusCardHandlerBase
    {
        /// <summary>
        /// Same pattern, with the not-drillable wording from MetricStatusCards.
        /// </summary>
        public override string HelpString(DataError err) => MetricStatusCards.NotDrillable(err?.Subject, err?.ErrorInfo);

        public override string Name => "Metric can't be drilled";
    }

    /// <summary>
    /// Base for metric error handlers. Every metric error is a card — its header and description come from
    /// the catalog (MetricErrorCatalog), and all resolution logic and scaffolding lives here. A concrete
    /// handler only supplies its resolver name.
    /// </summary>
    public abstract class MetricErrorHandlerBase : ErrorHandlerBase
    {
        /// <summary>
        /// Looked up once per instance in the constructor and then shared by Name and HelpString,
        /// so catalog text cannot change for an existing handler.
        /// </summary>
        private readonly MetricErrorInfo _info;

        /// <summary>
        /// A resolver name with no catalog entry makes construction itself throw
        /// InvalidOperationException, so the gap surfaces as soon as the handler is created rather
        /// than when its text is first shown.
        /// </summary>
        protected MetricErrorHandlerBase(string resolverName)
        {
            _info = MetricErrorCatalog.ForResolver(resolverName)
                ?? throw new InvalidOperationException($"No metric error catalog entry for resolver '{resolverName}'.");
        }

        /// <summary>
        /// Cards report nothing to resolve — CanTryResolve is false and TryResolve/Validate clear the
        /// result, which preserves the status badge without offering a Fix button.
        /// </summary>
        public override Task<bool> TryResolve(ICallContext context, ControlObjects controlObjects, DataError err, ConfirmOperation confirmOperation = null)
        {
            ClearResult();
            return Task.FromResult<bool>(false);
        }

        public override Task<bool> Validate(ICallContext context, ControlObjects controlObjects)
        {
            ClearResult();
            return Task.FromResult<bool>(true);
        }

        public override bool CanTryResolve(DataError err) => false;

        public override bool IsSelectable => true;

        /// <summary>
        /// Comes straight from the catalog entry, so it is the same description for every error
        /// this handler receives, whatever err holds.
        /// </summary>
        public override string HelpString(DataError err) => _info.Description;

        /// <summary>
        /// The card header is the catalog's Header, not the ErrorHandlerAtt name.
        /// </summary>
        public override string Name => _info.Header;
    }

    [ErrorHandlerAtt(Name = "MetricDeleted")]
    public class MetricDeleted : MetricErrorHandlerBase
    {
        /// <summary>
        /// Each concrete handler passes a resolver name identical to its attribute Name. For
        /// example, MetricDeleted looks up "MetricDeleted" in MetricErrorCatalog.
        /// </summary>
        public MetricDeleted() : base("MetricDeleted") { }
    }

    [ErrorHandlerAtt(Name = "MetricAccessDenied")]
    public class MetricAccessDenied : MetricErrorHandlerBase
    {
        public MetricAccessDenied() : base("MetricAccessDenied") { }
    }

    [ErrorHandlerAtt(Name = "MetricUnsupportedWindow")]
    public class MetricUnsupportedWindow : MetricErrorHandlerBase
    {
        public MetricUnsupportedWindow() : base("MetricUnsupportedWindow") { }
    }

    [ErrorHandlerAtt(Name = "MetricInvalidDimension")]
    public class MetricInvalidDimension : MetricErrorHandlerBase
    {
        public MetricInvalidDimension() : base("MetricInvalidDimension") { }
    }

    [ErrorHandlerAtt(Name = "MetricsNotEnabled")]
    public class MetricsNotEnabled : MetricErrorHandlerBase
    {
        /// <summary>
        /// Note the plural "Metrics", which must match the catalog key exactly for construction to
        /// succeed.
        /// </summary>
        public MetricsNotEnabled() : base("MetricsNotEnabled") { }
    }

    [ErrorHandlerAtt(Name = "MetricOperandUnresolved")]
    public class MetricOperandUnresolved : MetricErrorHandlerBase
    {
        /// <summary>
        /// Last catalog-backed handler; like the others it adds no behaviour beyond the resolver
        /// name passed to the base.
        /// </summary>
        public MetricOperandUnresolved() : base("MetricOperandUnresolved") { }
    }

}
