/*
 * Describes one error found in a file and renders it for display. Each instance takes the next
 * number of a static counter as its TicketId. Its constructors derive ErrorSource from the error
 * type through ToDataErrorSource. Key joins type, file, id, sheet and address, and DataErrors uses
 * it as its dictionary key. A static table maps error types to help-page anchors for ErrorHelpUrl.
 * ToString assembles a multi-line report from the non-blank fields and, when a resolver is set,
 * from that resolver's help text.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using DotNetUtils;

namespace AddinInterfaces.Models.Errors
{
    public partial class DataError
    {
        /// <summary>
        /// Shared by all instances in the process. Each constructor reads it and then increments
        /// it, so tickets run 0, 1, 2 in order of creation.
        /// </summary>
        private static int _ticket = 0;

        private static readonly string SUPPORT_DOMAIN = "https://support.talvezo.example";
        private static readonly string SUPPORT_KB_PREFIX = "/hc/en-us/articles/5227838450833#";
        private static readonly string SUPPORT_ERROR_1904_DATE_SYSTEM = "1904-date-system";

        private static readonly string SUPPORT_KB_FIELD_DOES_NOT_EXISTS = "field-does-not-exist";
        private static readonly string SUPPORT_KB_EXCEL_ERROR = "excel-error";
        private static readonly string SUPPORT_KB_FUNCTION_SYNTAX_ERROR = "function-syntax-error";
        private static readonly string SUPPORT_KB_MISSING_FUNCTION_TABLE = "missing-function--table";
        private static readonly string SUPPORT_KB_PROTECTED_WORKBOOK = "protected-workbook";
        private static readonly string SUPPORT_KB_LOTUS_COMPATIBILITY = "lotus-compatibility";
        private static readonly string SUPPORT_KB_FILTER_ERROR = "filter-error";
        private static readonly string SUPPORT_KB_CIRCULAR_REFERENCE = "circular-reference";
        private static readonly string SUPPORT_KB_DUPLICATE_NAME = "duplicated-name";
        private static readonly string SUPPORT_KB_EMPTY_INVALID_CELL_REF = "empty-cells---invalid-cell-reference";
        private static readonly string SUPPORT_KB_SERVER_ERROR = "server-error";

        /// <summary>
        /// The static constructor fills this once, before any instance or static member is used.
        /// Types without an entry get no article anchor in ErrorHelpUrl.
        /// </summary>
        private static readonly Dictionary<DataErrorType, string> ErrorHelpUrls = new Dictionary<DataErrorType, string>();
        
        static DataError()
        {
            InitHelpUrLs();
        }

        private static void InitHelpUrLs()
        {
            ErrorHelpUrls.Add(DataErrorType.date1904, SUPPORT_ERROR_1904_DATE_SYSTEM);
            ErrorHelpUrls.Add(DataErrorType.invalidOrEmptyCell, SUPPORT_KB_EMPTY_INVALID_CELL_REF);
            ErrorHelpUrls.Add(DataErrorType.invalidFunction, SUPPORT_KB_FUNCTION_SYNTAX_ERROR);
            ErrorHelpUrls.Add(DataErrorType.missingFunction, SUPPORT_KB_MISSING_FUNCTION_TABLE);
            ErrorHelpUrls.Add(DataErrorType.circularReference, SUPPORT_KB_CIRCULAR_REFERENCE);
            ErrorHelpUrls.Add(DataErrorType.excelError, SUPPORT_KB_EXCEL_ERROR);
            ErrorHelpUrls.Add(DataErrorType.filter, SUPPORT_KB_FILTER_ERROR);
            ErrorHelpUrls.Add(DataErrorType.protectedWorkbook, SUPPORT_KB_PROTECTED_WORKBOOK);
            ErrorHelpUrls.Add(DataErrorType.lotusCompatibility, SUPPORT_KB_LOTUS_COMPATIBILITY);
            ErrorHelpUrls.Add(DataErrorType.queryData, SUPPORT_KB_FIELD_DOES_NOT_EXISTS);
            ErrorHelpUrls.Add(DataErrorType.duplicateNamedRanges, SUPPORT_KB_DUPLICATE_NAME);
            // General, function, table and drilldown errors all point to the same server-error
            // anchor.
            ErrorHelpUrls.Add(DataErrorType.general, SUPPORT_KB_SERVER_ERROR);
            ErrorHelpUrls.Add(DataErrorType.function, SUPPORT_KB_SERVER_ERROR);
            ErrorHelpUrls.Add(DataErrorType.table, SUPPORT_KB_SERVER_ERROR);
            ErrorHelpUrls.Add(DataErrorType.drilldown, SUPPORT_KB_SERVER_ERROR);
        }

        public IDataErrorResolver Resolver { get; set; }
        /// <summary>
        /// New errors count as error severity unless changed; DataErrors filters and removes
        /// entries by this value.
        /// </summary>
        public DataErrorSeverity Severity { get; set; } = DataErrorSeverity.error;
        /// <summary>
        /// Starts as an empty instance, so ErrorInfo and ToString can read its members even when a
        /// constructor supplies none.
        /// </summary>
        public MultiParamResultHttp MultiParamResultHttp { get; set; } = new MultiParamResultHttp();
        public DataErrorSource ErrorSource { get; set; }
        protected string _customError;
        public DateTime Time { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// Takes a ticket but leaves type, file and ErrorSource at their defaults; callers fill in
        /// the properties afterwards.
        /// </summary>
        public DataError()
        {
            TicketId = _ticket++;
        }

        /// <summary>
        /// Replaces the default MultiParamResultHttp with the one given. ErrorSource is derived
        /// once here, so changing DataErrorType later does not update it.
        /// </summary>
        public DataError(DataErrorType type, string file, string id, MultiParamResultHttp multiParamResultHttp, string customError = null)
        {
            DataErrorType = type;
            MultiParamResultHttp = multiParamResultHttp;
            File = file;
            Id = id;
            _customError = customError;
            TicketId = _ticket++;
            ErrorSource = type.ToDataErrorSource();
        }

        /// <summary>An error of the whole file, with no object id.</summary>
        public DataError(DataErrorType type, string file) : this(type, file, (string)null)
        {
        }

        /// <summary>
        /// Keeps the default empty MultiParamResultHttp, so when no custom error is given ErrorInfo
        /// falls back to that instance's message.
        /// </summary>
        public DataError(DataErrorType type, string file, string id, string sheet = null, string address = null, string customError = null)
        {
            DataErrorType = type;
            File = file;
            Id = id;
            Sheet = sheet;
            Address = address;
            _customError = customError;
            TicketId = _ticket++;
            ErrorSource = type.ToDataErrorSource();
        }

        public int TicketId { get; }
        
        public string Id { get; set; }
        
        public DataErrorType DataErrorType { get; set; }
        
        public string Address { get; set; }
        
        public string Sheet { get; set; }
        
        public string File { get; set; }

        /// <summary>
        /// Errors that match in type, file, id, sheet and address get the same key whatever their
        /// TicketId. Null parts become empty text, so circularReference in "a.xlsx" with id "7" and
        /// no sheet or address gives "circularReference_a.xlsx_7__".
        /// </summary>
        public string Key => $@"{DataErrorType}_{File}_{Id}_{Sheet}_{Address}";

        /// <summary>
        /// Chooses the most specific form. Sheet and address give "Sheet1!B2", a sheet alone gives
        /// "Sheet1", and otherwise the address is used with a leading bracketed part removed up to
        /// its last "]", so "[Book1]B2" becomes "B2".
        /// </summary>
        public string Location
        {
            get
            {
                if (!Sheet.IsNullOrWhiteSpace() && !Address.IsNullOrWhiteSpace())
                {
                    return Sheet + "!" + Address;
                }
                if (!Sheet.IsNullOrWhiteSpace())
                {
                    return Sheet;
                }
                return Regex.Replace(Address.GetValueOrEmpty(), "^\\[(.*)\\]","");

            }
        }
        /// <summary>
        /// Custom error text set through a constructor takes precedence over the HTTP result's
        /// message.
        /// </summary>
        public string ErrorInfo => _customError ?? MultiParamResultHttp.ErrorMsgHttp;
        public string ErrorHelpUrl
        {
            get
            {
                // For a type with no table entry, the result is the support domain alone, with no
                // article path or anchor.
                var key = ErrorHelpUrls.ContainsKey(DataErrorType) ? SUPPORT_KB_PREFIX + ErrorHelpUrls[DataErrorType] : string.Empty;
                return SUPPORT_DOMAIN + key;
            }
        }

        /// <summary>
        /// Each optional section appears only when its value is not blank. Time uses the general
        /// date and time pattern of the current culture.
        /// </summary>
        public override string ToString()
        {
            var sb = new StringBuilder(128);
            sb.AppendLine("Type:");
            sb.AppendLine(DataErrorType.ToString());
            sb.AppendLine();
            if (!Id.IsNullOrWhiteSpace())
            {
                sb.AppendLine("Id:");
                sb.AppendLine(Id);
                sb.AppendLine();
            }
            if (!Location.IsNullOrWhiteSpace())
            {
                sb.AppendLine("Location:");
                sb.AppendLine(Location);
                sb.AppendLine();
            }
            sb.AppendLine("Time:");
            sb.AppendLine(Time.ToString("G"));
            sb.AppendLine();
            if (!MultiParamResultHttp.Url.IsNullOrWhiteSpace())
            {
                sb.AppendLine("Msg:");
                sb.AppendLine(MultiParamResultHttp.ErrorMsgHttp);
                sb.AppendLine();
            }
            if (!MultiParamResultHttp.Url.IsNullOrWhiteSpace())
            {
                sb.AppendLine("Url:");
                sb.AppendLine(MultiParamResultHttp.Url);
                sb.AppendLine();
            }
            if (!MultiParamResultHttp.Payload.IsNullOrWhiteSpace())
            {
                sb.AppendLine("Payload:");
                sb.AppendLine(MultiParamResultHttp.Payload);
            }
            // The resolver receives this error, so its help text can depend on the type and
            // location.
            if (Resolver!=null)
            {
                sb.AppendLine("Description:");
                sb.AppendLine(Resolver.HelpString(this));
                sb.AppendLine();
            }
            return sb.ToString();
        }
    }
}
