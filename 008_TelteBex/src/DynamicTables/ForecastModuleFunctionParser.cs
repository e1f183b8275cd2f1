using Talvezo.DotNet.Models.ForecastModule;

namespace TelteBex.DynamicTables
{
    /// <summary>
    /// Reads a forecast module's function as the user wrote it: the formula text without its
    /// leading "=", and the columns it applies to.
    /// </summary>
    public class ForecastModuleFunctionParser
    {
        public ForecastModuleMetadata Parse(string rawFunction, string applyTo)
        {
            if (string.IsNullOrWhiteSpace(rawFunction))
                return null;

            var function = rawFunction.Trim();
            if (function.StartsWith("="))
                function = function.Substring(1).TrimStart();

            return new ForecastModuleMetadata
            {
                RawFunction = function,
                ApplyTo = string.IsNullOrWhiteSpace(applyTo) ? null : applyTo.Trim()
            };
        }
    }
}
