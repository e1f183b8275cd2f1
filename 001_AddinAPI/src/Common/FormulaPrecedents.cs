using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using ExcelFormulaParser;

namespace AddinAPI.Common
{
    /// <summary>
    /// The precedents a formula names in its text: its range operands (A1 references, ranges,
    /// sheet-qualified references and defined names), and whether it reaches cells dynamically
    /// (INDIRECT/OFFSET), in which case its text does not tell them.
    /// </summary>
    public static class FormulaPrecedents
    {
        private static readonly Regex CellReference = new Regex(
            @"^(?:(?:'(?:[^']|'')+'|[^'!:\s]+)!)?\$?[A-Za-z]{1,3}\$?\d+(?::\$?[A-Za-z]{1,3}\$?\d+)?$", RegexOptions.Compiled);

        private static readonly string[] DynamicFunctions = { "INDIRECT", "OFFSET" };

        public class Analysis
        {
            public bool HasDynamicReference { get; set; }
            public List<string> References { get; } = new List<string>();
        }

        public static Analysis Analyze(string formula)
        {
            var analysis = new Analysis();
            if (string.IsNullOrWhiteSpace(formula))
            {
                return analysis;
            }
            foreach (var token in new ExcelFormula(formula))
            {
                if (token.Type == ExcelFormulaTokenType.Function && token.Subtype == ExcelFormulaTokenSubtype.Start
                    && DynamicFunctions.Any(f => string.Equals(token.Value?.TrimEnd('('), f, StringComparison.OrdinalIgnoreCase)))
                {
                    analysis.HasDynamicReference = true;
                }
                else if (token.Type == ExcelFormulaTokenType.Operand && token.Subtype == ExcelFormulaTokenSubtype.Range
                    && !string.IsNullOrWhiteSpace(token.Value))
                {
                    analysis.References.Add(token.Value.Trim());
                }
            }
            return analysis;
        }

        /// <summary>An A1 cell or range, optionally sheet-qualified (Sheet1!A1, 'My sheet'!$B$2:C3).</summary>
        public static bool IsCellReference(string text) => !string.IsNullOrWhiteSpace(text) && CellReference.IsMatch(text.Trim());
    }
}
