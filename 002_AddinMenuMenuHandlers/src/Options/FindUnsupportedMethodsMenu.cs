/*
 * Adds a menu command that scans the active Excel workbook for worksheet functions missing from a
 * fixed list of names and reports them in a message box. Do runs the command: it sends analytics,
 * shows a busy state, resumes on the UI synchronization context, calls GetUnsupportedFunctions and
 * shows either a "found" or a "not found" message. GetUnsupportedFunctions walks every cell of
 * each worksheet's used range and pulls function names out of formulas with a regular expression
 * and recursive rescans. It skips matches that sit inside a quoted worksheet name, then drops
 * names that are in the supported list or caught by the prefix filter. The remaining overrides set
 * the item's label, icon, enablement and visibility.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using AddinAPI;
using AddinInterfaces.Interfaces;
using DotNetUtils;
using Talvezo.DotNet.WinUtils;
using ExcelExtensions;

namespace AddinMenu.MenuHandlers.Options
{
    /// <summary>
    /// Registers the handler under the menu name "unsupported_functions", the same string that
    /// ItemId uses as the log tag for this command.
    /// </summary>
    [MenuHandler(Names = new[] { "unsupported_functions" })]
    public class FindUnsupportedMethodsMenu : MenuHandlerBase
    {
        private const string ItemId = "unsupported_functions";

        #region MenuHandlerBase Implementations

        // Builds the analytics record for this command, tagged with the find-unsupported-functions
        // event and the current call context; Do sends it before any scanning starts.
        protected override AnalyticsData Analytics(ICallContext context)
        {
            return new AnalyticsDataExcel(AnalyticsConstants.FIND_UNSUPPORTED_FUNCTIONS, context);
        }

        public override async Task Do(ICallContext context)
        {
            try
            {
                LogHelper.Info(ItemId);

                // Analytics goes out before the busy state begins and uses the same cancellation
                // token as the rest of the operation.
                Ctrl.API.SendTrackAnalytics(Analytics(context), context.Cts.Token);

                // Shows the busy state with the localized status text; ConfigureAwait(false) lets
                // the continuation run off the UI thread, so the next line has to switch back.
                await Ctrl.UI.BeginOperation(true, true, context.Cts, Ctrl.RM.GetString("UnsupportedFunctionsStatus")).ConfigureAwait(false);

                // Resumes on the UI synchronization context so that the Excel interop calls,
                // DoEvents and the message box that follow all run on the UI thread.
                await Ctrl.UI.SynchronizationContext;

                // Starts with the "not found" text, so an empty result, or an empty list returned
                // after a logged exception, still produces a message.
                string message = Ctrl.RM.GetString("UnsupportedFunctionsNotFound");
                List<string> functions = GetUnsupportedFunctions(context);

                if (functions.Any())
                {
                    message = Ctrl.RM.GetString("UnsupportedFunctionsFound");
                    // The comma-joined names are the single format argument for the localized
                    // text; for example, the names MYFUNC and CUBEVALUE become "MYFUNC,
                    // CUBEVALUE".
                    message = string.Format(message, string.Join(", ", functions));
                }
                
                // Ends the busy state before the modal message box opens. The finally block ends
                // it again, which also covers the exception path.
                Ctrl.UI.EndOperation();

                if (MessageBox.Show(message, Ctrl.RM.GetString("AppTitle"), MessageBoxButtons.OK, MessageBoxIcon.Asterisk) == DialogResult.No)
                {
                    Ctrl.UI.InvalidateRibbon();
                    return;
                }
            }
            catch (Exception ex)
            {
                // Exceptions are only logged under ItemId; the user gets no message on that path.
                ex.LogExceptionError(ItemId);
            }
            finally
            {
                Ctrl.UI.EndOperation();
            }
        }
        
        // Returns the distinct function names used in the workbook's formulas that are not in
        // supportedFormulaByAspose and that pass the existing prefix filter. If an exception
        // occurs, it is logged and the names gathered up to that point are returned. The Except
        // step and the prefix filter run only after the scan finishes, so in that case they are
        // not applied.
        public List<string> GetUnsupportedFunctions(ICallContext context)
        {
            List<string> functions = new List<string>();
            try
            {
                int index = 0;
                Microsoft.Office.Interop.Excel.Workbook workbook = context.RunningApp.Document.AsWorkbook();


                // Worksheets are visited in workbook order, and each worksheet's UsedRange is
                // enumerated one cell at a time, so HasFormula and Formula are read for a single
                // cell.
                foreach (Microsoft.Office.Interop.Excel.Worksheet worksheet in workbook.Worksheets)
                {
                    LogHelper.Info("Check worksheet " + worksheet.Name);
                    foreach (Microsoft.Office.Interop.Excel.Range range in worksheet.UsedRange)
                    {
                        if (range.HasFormula)
                        {
                            string formula = range.Formula;
                            // The worksheet names are passed so that text inside a quoted sheet
                            // reference such as 'Q1(old)'!A1 is not taken for a function. Empty
                            // names and names already collected are filtered out here, so each
                            // name is added once. The log line below is written only for cells
                            // that add a new name.
                            List<string> functionNames = GetFunctionNameFromFormula(formula, workbook.TryGetWorksheetsNames()).Where(function => !string.IsNullOrEmpty(function) && !functions.Contains(function)).ToList();
                            foreach (string functionName in functionNames)
                            {
                                LogHelper.Info("Found missing formula at " + range.TryGetAddress() + " formula=" + formula);
                                functions.Add(functionName);
                            }
                        }
                        // index counts every visited cell, with or without a formula, and is not
                        // reset between worksheets. The UI therefore pumps messages after each 20
                        // cells of the whole scan, which keeps the window responsive on large
                        // workbooks.
                        index++;
                        if (index % 20 == 0)
                        {
                            Ctrl.UI.DoEvents();
                        }
                    }
                }
                
                // Except uses the default string comparer, so matching against the list is
                // case-sensitive; it also removes any duplicates from the result.
                functions = functions.Except(supportedFormulaByAspose).ToList();
                // Names containing "DR." or "TALVEZO." are the product's own functions, so they
                // are not reported as unsupported.
                functions = functions.FindAll(s => !s.Contains("DR.") && !s.Contains("TALVEZO.")); 
            }
            catch (Exception ex)
            {
                ex.LogExceptionError(GetType().Name + ".GetUnsupportedFunctions");
            }
            return functions;
        }

        // Each match of the pattern is a name followed directly by "(". For every match that is
        // not inside a quoted worksheet name, the method adds the name and then rescans the
        // formula from that "(" onward; the HashSet merges repeated finds. For
        // "=SUM(A1,ROUND(B2,2))", SUM matches at index 1 with length 4, the rescan of
        // "(A1,ROUND(B2,2))" finds ROUND, and the result is {SUM, ROUND}. A1 is never matched
        // because no "(" follows it.
        private HashSet<string> GetFunctionNameFromFormula(string formula, List<string> worksheetNames)
        {
            // A name must start with a letter and may contain letters, digits, underscores and
            // dots, so dotted names such as BETA.DIST or CHISQ.DIST.RT are captured whole. The \b
            // requires a word boundary before the first letter.
            const string pattern = @"\b([A-Za-z][A-Za-z0-9_.]*)\(";
            HashSet<string> functionNames = new();
            var matches = Regex.Matches(formula, pattern);
            foreach (Match match in matches)
            {
                if (!IsMatchOfFormulaPartOfWorksheetName(formula, match, worksheetNames))
                {
                    string functionName = match.Groups[1].Value;
                    functionNames.Add(functionName);

                    // match.Index + match.Length - 1 is the position of the matched "(", so the
                    // rescanned text begins with the call's own argument list.
                    string restOfFormula = formula.Substring(match.Index + match.Length - 1);
                    HashSet<string> restAnswer = GetFunctionNameFromFormula(restOfFormula, worksheetNames);
                    functionNames.AddIfNotExists(restAnswer);
                }
            }

            return functionNames;
        }

        // True only when the text between the enclosing quote and "'!" is non-blank and equals one
        // of the workbook's worksheet names. List.Contains compares case-sensitively.
        private bool IsMatchOfFormulaPartOfWorksheetName(string formula, Match match, List<string> worksheetNames)
        {
            string worksheetName = GetWorksheetNameFromFormula(formula, match);
            return !worksheetName.IsNullOrWhiteSpace() && worksheetNames.Contains(worksheetName);
        }

        // Takes the positions the helpers return for a quote before the match and for "'!" after
        // it, then passes the indices one past the quote and one before "'!". In "='Q1(old)'!A1",
        // the match "Q1(" starts at 2, the quote is at 1 and "'!" is at 9, so the indices passed
        // are 2 and 8, which span Q1(old).
        private string GetWorksheetNameFromFormula(string formula, Match match)
        {
            int startIndex = match.Index;
            int endIndex = match.Index + match.Length;
            // Returns null for an invalid span; IsMatchOfFormulaPartOfWorksheetName treats null as
            // "not part of a worksheet name".
            if (endIndex < 0 || startIndex > endIndex)
            {
                return null;
            }

            int firstIndex = formula.GetIndexOfCharBeforeIndex('\'', startIndex);
            int lastIndex = formula.GetIndexOfStringAfterIndex("'!", endIndex);

            return formula.GetSubstringByIndices(firstIndex + 1, lastIndex - 1);
        }

        // No icon is provided for this menu item.
        public override Bitmap GetBitmap(ICallContext context)
        {
            return null;
        }

        public override string GetLabel(ICallContext context)
        {
            return Ctrl.RM.GetString("UnsupportedFunctions");
        }

        // The item is enabled only when no run or load is in progress, the user is logged in, the
        // file is not blank and its local path is not a CSV file.
        public override bool IsEnabled(ICallContext context)
        {
            return !IsRunningOrLoading(context, false) &&
                  Ctrl.WP.IsLoggedIn() &&
                  IsNonBlankFile(context) &&
                  !context.File.LocalPath.IsCsvFile();
                }

        // The item stays visible after logout, but IsEnabled's login check keeps it disabled.
        public override bool IsLoggedOutVisible(ICallContext context)
        {
            return true;
        }

        // Function names treated as supported, in upper case to match the names Excel's Formula
        // text returns. Names are compared case-sensitively in GetUnsupportedFunctions, so a name
        // missing here, or differing only in letter case, is reported as unsupported.
        private List<string> supportedFormulaByAspose = new()
        {
            "ABS",
            "ACCRINT",
            "ACCRINTM",
            "ACOS",
            "ACOSH",
            "ADDRESS",
            "AGGREGATE",
            "AMORDEGRC",
            "AMORLINC",
            "ANCHORARRAY",
            "AND",
            "AREAS",
            "ARRAYTOTEXT",
            "ASC",
            "ASIN",
            "ASINH",
            "ATAN",
            "ATAN2",
            "ATANH",
            "AVEDEV",
            "AVERAGE",
            "AVERAGEA",
            "AVERAGEIF",
            "AVERAGEIFS",
            "BESSELI",
            "BESSELJ",
            "BESSELK",
            "BESSELY",
            "BETADIST",
            "BETA.DIST",
            "BETAINV",
            "BETA.INV",
            "BIN2DEC",
            "BIN2HEX",
            "BIN2OCT",
            "BINOMDIST",
            "BINOM.DIST",
            "BITAND",
            "BITLSHIFT",
            "BITOR",
            "BITRSHIFT",
            "BITXOR",
            "CEILING",
            "CEILING.MATH",
            "CEILING.PRECISE",
            "CELL",
            "CHAR",
            "CHIDIST",
            "CHIINV",
            "CHITEST",
            "CHISQ.DIST",
            "CHISQ.DIST.RT",
            "CHISQ.INV.RT",
            "CHISQ.TEST",
            "CHOOSE",
            "CHOOSECOLS",
            "CHOOSEROWS",
            "CLEAN",
            "CODE",
            "COLUMN",
            "COLUMNS",
            "COMBIN",
            "COMPLEX",
            "CONCAT",
            "CONCATENATE",
            "CONFIDENCE",
            "CONFIDENCE.NORM",
            "CONVERT",
            "CORREL",
            "COS",
            "COSH",
            "COUNT",
            "COUNTA",
            "COUNTBLANK",
            "COUNTIF",
            "COUNTIFS",
            "COUPDAYBS",
            "COUPDAYS",
            "COUPDAYSNC",
            "COUPNCD",
            "COUPNUM",
            "COUPPCD",
            "COVAR",
            "COVARIANCE.P",
            "COVARIANCE.S",
            "CRITBINOM",
            "CUMIPMT",
            "CUMPRINC",
            "DATE",
            "DATEDIF",
            "DATEVALUE",
            "DAVERAGE",
            "DAY",
            "DAYS",
            "DAYS360",
            "DB",
            "DCOUNT",
            "DCOUNTA",
            "DDB",
            "DEC2BIN",
            "DEC2HEX",
            "DEC2OCT",
            "DEGREES",
            "DELTA",
            "DEVSQ",
            "DGET",
            "DISC",
            "DMAX",
            "DMIN",
            "DOLLAR",
            "DOLLARDE",
            "DOLLARFR",
            "DPRODUCT",
            "DROP",
            "DSTDEV",
            "DSTDEVP",
            "DSUM",
            "DURATION",
            "DVAR",
            "DVARP",
            "EDATE",
            "EFFECT",
            "ENCODEURL",
            "EOMONTH",
            "ERF",
            "ERFC",
            "ERROR.TYPE",
            "EVEN",
            "EXACT",
            "EXP",
            "EXPONDIST",
            "FACT",
            "FACTDOUBLE",
            "FALSE",
            "F.DIST",
            "FDIST",
            "F.DIST.RT",
            "FILTER",
            "FIND",
            "FINDB",
            "F.INV.RT",
            "FINV",
            "FISHER",
            "FISHERINV",
            "FIXED",
            "FLOOR",
            "FLOOR.MATH",
            "FORECAST",
            "FORECAST.LINEAR",
            "FORMULATEXT",
            "FREQUENCY",
            "FV",
            "FVSCHEDULE",
            "GAMMA.DIST",
            "GAMMADIST",
            "GAMMA.INV",
            "GAMMAINV",
            "GAMMALN",
            "GCD",
            "GEOMEAN",
            "GESTEP",
            "GETPIVOTDATA",
            "GROWTH",
            "HARMEAN",
            "HEX2BIN",
            "HEX2DEC",
            "HEX2OCT",
            "HLOOKUP",
            "HOUR",
            "HSTACK",
            "HYPERLINK",
            "HYPGEOM.DIST",
            "HYPGEOMDIST",
            "IF",
            "IFERROR",
            "IFNA",
            "IFS",
            "IMABS",
            "IMAGINARY",
            "IMARGUMENT",
            "IMCONJUGATE",
            "IMCOS",
            "IMDIV",
            "IMEXP",
            "IMLN",
            "IMLOG10",
            "IMLOG2",
            "IMPOWER",
            "IMPRODUCT",
            "IMREAL",
            "IMSIN",
            "IMSQRT",
            "IMSUB",
            "IMSUM",
            "INDEX",
            "INDIRECT",
            "INT",
            "INTERCEPT",
            "INTRATE",
            "IPMT",
            "IRR",
            "ISBLANK",
            "ISERR",
            "ISERROR",
            "ISEVEN",
            "ISFORMULA",
            "ISLOGICAL",
            "ISNA",
            "ISNONTEXT",
            "ISNUMBER",
            "ISODD",
            "ISREF",
            "ISTEXT",
            "ISOWEEKNUM",
            "ISPMT",
            "KURT",
            "LAMBDA",
            "LARGE",
            "LCM",
            "LEFT",
            "LEFTB",
            "LEN",
            "LENB",
            "LET",
            "LINEST",
            "LN",
            "LOG",
            "LOG10",
            "LOGEST",
            "LOGINV",
            "LOGNORM.DIST",
            "LOGNORM.INV",
            "LOGNORMDIST",
            "LOOKUP",
            "LOWER",
            "MAKEARRAY",
            "MAP",
            "MATCH",
            "MAX",
            "MAXA",
            "MAXIFS",
            "MDETERM",
            "MDURATION",
            "MEDIAN",
            "MID",
            "MIDB",
            "MIN",
            "MINIFS",
            "MINA",
            "MINUTE",
            "MINVERSE",
            "MIRR",
            "MMULT",
            "MOD",
            "MODE",
            "MODE.MULT",
            "MODE.SNGL",
            "MONTH",
            "MROUND",
            "MULTINOMIAL",
            "N",
            "NA",
            "NEGBINOM.DIST",
            "NEGBINOMDIST",
            "NETWORKDAYS",
            "NETWORKDAYS.INTL",
            "NOMINAL",
            "NORM.DIST",
            "NORMDIST",
            "NORMINV",
            "NORM.INV",
            "NORM.S.DIST",
            "NORMSDIST",
            "NORM.S.INV",
            "NORMSINV",
            "NOT",
            "NOW",
            "NPER",
            "NPV",
            "NUMBERVALUE",
            "OCT2BIN",
            "OCT2DEC",
            "OCT2HEX",
            "ODD",
            "ODDFPRICE",
            "ODDFYIELD",
            "ODDLPRICE",
            "ODDLYIELD",
            "OFFSET",
            "OR",
            "PEARSON",
            "PERCENTILE.EXC",
            "PERCENTILE.INC",
            "PERCENTILE",
            "PERCENTRANK.EXC",
            "PERCENTRANK.INC",
            "PERCENTRANK",
            "PERMUT",
            "PI",
            "PMT",
            "POISSON.DIST",
            "POISSON",
            "POWER",
            "PPMT",
            "PRICE",
            "PRICEDISC",
            "PRICEMAT",
            "PROB",
            "PRODUCT",
            "PROPER",
            "PV",
            "QUARTILE",
            "QUARTILE.EXC",
            "QUARTILE.INC",
            "QUOTIENT",
            "RADIANS",
            "RAND",
            "RANDARRAY",
            "RANDBETWEEN",
            "RANK.AVG",
            "RANK.EQ",
            "RANK",
            "RATE",
            "RECEIVED",
            "REPLACE",
            "REPLACEB",
            "REPT",
            "RIGHT",
            "RIGHTB",
            "ROMAN",
            "ROUND",
            "ROUNDDOWN",
            "ROUNDUP",
            "ROW",
            "ROWS",
            "RSQ",
            "SCAN",
            "SEARCH",
            "SEARCHB",
            "SECOND",
            "SEQUENCE",
            "SERIESSUM",
            "SHEET",
            "SHEETS",
            "SIGN",
            "SIN",
            "SINH",
            "SINGLE",
            "SKEW",
            "SLN",
            "SLOPE",
            "SMALL",
            "SORT",
            "SORTBY",
            "SQRT",
            "SQRTPI",
            "STANDARDIZE",
            "STDEV",
            "STDEV.P",
            "STDEV.S",
            "STDEVA",
            "STDEVP",
            "STDEVPA",
            "STEYX",
            "SUBSTITUTE",
            "SUBTOTAL",
            "SUM",
            "SUMIF",
            "SUMIFS",
            "SUMPRODUCT",
            "SUMSQ",
            "SUMX2MY2",
            "SUMX2PY2",
            "SUMXMY2",
            "SWITCH",
            "SYD",
            "T",
            "TAN",
            "TANH",
            "TBILLEQ",
            "TBILLPRICE",
            "TBILLYIELD",
            "T.DIST.2T",
            "T.DIST.RT",
            "TDIST",
            "TEXT",
            "TEXTAFTER",
            "TEXTBEFORE",
            "TEXTJOIN",
            "TEXTSPLIT",
            "TIME",
            "TIMEVALUE",
            "T.INV.2T",
            "TINV",
            "TOCOL",
            "TODAY",
            "TOROW",
            "TRANSPOSE",
            "TREND",
            "TRIM",
            "TRIMMEAN",
            "TRUE",
            "TRUNC",
            "T.TEST",
            "TTEST",
            "TYPE",
            "UNICHAR",
            "UNICODE",
            "UNIQUE",
            "UPPER",
            "USDOLLAR",
            "VALUE",
            "VALUETOTEXT",
            "VAR",
            "VAR.P",
            "VAR.S",
            "VARA",
            "VARP",
            "VARPA",
            "VDB",
            "VLOOKUP",
            "VSTACK",
            "WEEKDAY",
            "WEEKNUM",
            "WEIBULL",
            "WEIBULL.DIST",
            "WORKDAY",
            "WORKDAY.INTL",
            "XIRR",
            "XLOOKUP",
            "XNPV",
            "YEAR",
            "YEARFRAC",
            "YIELD",
            "YIELDDISC",
            "YIELDMAT",
            "Z.TEST",
            "ZTEST"
        };
        #endregion
    }
}
