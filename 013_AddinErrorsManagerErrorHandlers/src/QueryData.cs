/*
 * Describes errors where formulas or tables refer to a field the query rejects, and builds their
 * display name and help text from the error's ErrorInfo. ExtractFieldName pulls the field name out
 * of a validation message with a regular expression. DisplayName and HelpString fall back to
 * generic wording when it finds nothing. Validate adds no errors, and TryResolve returns false
 * after the UI switch, so these errors are selectable but not resolved here.
 */
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Errors;
using DotNetUtils;
using Talvezo.DotNet.WinUtils;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace AddinErrorsManager.ErrorHandlers
{
    [ErrorHandlerAtt(Name = "QueryData")]
    public class QueryData : ErrorHandlerBase
    {
        // Matches validation errors of the form:
        // "Field [with id ]<name> is not related to function"
        private static readonly Regex FieldNotRelatedPattern = new Regex(
            @"Field\s+(?<byId>with\s+id\s+)?(?<name>.+?)\s+is\s+not\s+related\s+to\s+function",
            RegexOptions.CultureInvariant);

        public override async Task<bool> TryResolve(ICallContext context, ControlObjects controlObjects, DataError err, ConfirmOperation confirmOperation = null)
        {
            ClearResult();
            await controlObjects.UI.SynchronizationContext;

            return false;
        }

        public override async Task<bool> Validate(ICallContext context, ControlObjects controlObjects)
        {
            ClearResult();

            try
            {
                await controlObjects.UI.SynchronizationContext;
            }
            catch (System.Exception exp)
            {
                DotNetUtils.ExceptionUtils.LogExceptionError(exp, nameof(QueryData));
            }
            return true;
        }

        public override bool CanTryResolve(DataError err)
        {
            return false;
        }

        public override bool IsSelectable => true;  

        public override string Name => "Field does not exist";

        public override string DisplayName(DataError err)
        {
            var fieldName = ExtractFieldName(err?.ErrorInfo);
            // Example: ErrorInfo "Field 'Revenue' is not related to function" is shown as "Field
            // does not exist: Revenue".
            return StringUtils.IsNullOrWhiteSpace(fieldName)
                ? Name
                : $"{Name}: {fieldName}";
        }

        internal static string ExtractFieldName(string errorInfo)
        {
            // Null or blank input returns null, which makes both callers use their generic text.
            if (StringUtils.IsNullOrWhiteSpace(errorInfo))
            {
                return null;
            }

            var match = FieldNotRelatedPattern.Match(errorInfo);
            if (!match.Success)
            {
                return null;
            }

            // The lazy name group stops at the first "is not related". Trimming spaces and then
            // quotes turns 'Revenue' into Revenue. A name made only of quotes becomes empty and
            // yields null.
            var name = match.Groups["name"].Value.Trim().Trim('\'', '"');
            if (StringUtils.IsNullOrWhiteSpace(name))
            {
                return null;
            }

            // An id-based message such as "Field with id 42 is not related to function" returns
            // "id 42", so the callers' sentences still read correctly.
            return match.Groups["byId"].Success ? $"id {name}" : name;
        }

        public override string HelpString(DataError err)
        {
            var fieldName = ExtractFieldName(err?.ErrorInfo);
            string fieldRef = StringUtils.IsNullOrWhiteSpace(fieldName)
                ? "a reference to a field that doesn’t exist in the DataBase"
                : $"a reference to the field '{fieldName}', which doesn’t exist in the DataBase";

            // When err is null, the Id interpolates as empty text, which gives "(Id:)".
            return $"(Id:{err?.Id}). One or more of your formulas/tables contains {fieldRef}. Double click on the item to select the cell in Excel to fix.";
        }
    }
}
