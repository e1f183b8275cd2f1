using System;
using System.Linq;

namespace AddinInterfaces.Models.Functions
{
    /// <summary>
    /// What makes a function call wrong before any data is asked for.
    /// </summary>
    public enum FunctionCallError
    {
        NONE,
        /// <summary>A parameter still holds a template placeholder ("{name}").</summary>
        PLACEHOLDER_NOT_REPLACED
    }

    /// <summary>
    /// Rules on the names and values of function parameters: the date and scenario parameters, and
    /// the template placeholders a cell may still hold.
    /// </summary>
    public static class FunctionParamRules
    {
        private static readonly string[] DateParams = { "date", "datefrom", "dateto" };
        private const string ScenarioParam = "scenario";

        public static bool IsDateParam(string name) =>
            name != null && DateParams.Contains(name.Trim().ToLowerInvariant());

        public static bool IsScenarioParam(string name) =>
            name != null && string.Equals(name.Trim(), ScenarioParam, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// A placeholder is a template slot left in the cell: text in braces, e.g. "{date}".
        /// </summary>
        public static bool IsPlaceholder(string value)
        {
            var v = value?.Trim();
            return v != null && v.Length > 2 && v[0] == '{' && v[v.Length - 1] == '}' && v.IndexOfAny(new[] { '{', '}' }, 1, v.Length - 2) < 0;
        }

        /// <summary>
        /// A date parameter given as a range ("from:to") yields that range.
        /// </summary>
        public static bool TryGetDateRange(string name, object value, out string refersTo)
        {
            refersTo = null;
            if (!IsDateParam(name) || !(value is string s) || s.IndexOf(':') <= 0 || s.IndexOf(':') == s.Length - 1)
                return false;
            refersTo = s.Trim();
            return true;
        }

        public static FunctionCallError FindCallError(object[] paramValues)
        {
            if (paramValues != null && paramValues.Any(v => v is string s && IsPlaceholder(s)))
                return FunctionCallError.PLACEHOLDER_NOT_REPLACED;
            return FunctionCallError.NONE;
        }

        /// <summary>
        /// The metric error catalog's code for a call error; null when the call is clean.
        /// </summary>
        public static string MetricErrorCode(FunctionCallError error) =>
            error == FunctionCallError.NONE ? null : error.ToString();
    }
}
