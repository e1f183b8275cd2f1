/*
 * Pairs a parsed formula token with a first-parameter string.
 */
using ExcelFormulaParser;

namespace ExcelExtensions
{
    public class FunctionExtractResult
    {
        public ExcelFormulaToken Token { get; set; }
        public string FirstParam { get; set; }
    }
}
