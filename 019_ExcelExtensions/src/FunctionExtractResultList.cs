/*
 * List of FunctionExtractResult items with an associated ExcelFormula.
 */
using ExcelFormulaParser;
using System.Collections.Generic;

namespace ExcelExtensions
{
    public class FunctionExtractResultList : List<FunctionExtractResult>
    {
        public ExcelFormula Formula { get; set; }
    }
}
