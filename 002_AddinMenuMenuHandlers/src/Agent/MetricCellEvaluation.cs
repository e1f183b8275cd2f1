using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using AddinInterfaces.Models.Errors;
using AddinInterfaces.Models.Functions;
using AddinInterfaces.Models.Widgets;

namespace AddinMenu.MenuHandlers.Agent
{
    /// <summary>
    /// What a metric cell answers an agent: its value, or the Excel error it shows with the metric
    /// catalog's reason (the cell's own code first, then the metric's), or a failed query's rejection.
    /// </summary>
    public sealed class MetricCellEvaluation
    {
        /// <summary>The cell's value; null when it shows an error.</summary>
        public object Value { get; private set; }

        /// <summary>The error the cell shows, with its reason ("#N/A: Metric deleted - ..."); null for a value.</summary>
        public string Error { get; private set; }

        /// <summary>The catalog code behind <see cref="Error"/>, when there is one.</summary>
        public string ErrorCode { get; private set; }

        // The error values Excel's COM layer gives for error cells (Value2).
        private static readonly Dictionary<int, string> ExcelErrors = new Dictionary<int, string>
        {
            { -2146826288, "#NULL!" },
            { -2146826281, "#DIV/0!" },
            { -2146826273, "#VALUE!" },
            { -2146826265, "#REF!" },
            { -2146826259, "#NAME?" },
            { -2146826252, "#NUM!" },
            { -2146826246, "#N/A" },
        };

        /// <summary>
        /// Evaluates a cell value. A value answers as it stands; an error value of a metric formula takes
        /// the cell's code, else the metric's code, else the typed rejection as its reason. The codes do not
        /// apply to a formula that calls no metric.
        /// </summary>
        public static MetricCellEvaluation Evaluate(string formula, object rowValue, string upstreamCode, string cellErrorCode, string typedError)
        {
            string errorName = rowValue is int code && ExcelErrors.TryGetValue(code, out string name) ? name : null;
            if (errorName == null)
            {
                return new MetricCellEvaluation { Value = rowValue is DBNull ? null : rowValue };
            }

            bool metricCell = MetricFunctions.HasMetricCallOutsideText(formula);
            string reasonCode = metricCell ? cellErrorCode ?? upstreamCode : null;
            if (reasonCode != null)
            {
                MetricErrorInfo info = MetricErrorCatalog.Get(reasonCode);
                return new MetricCellEvaluation { Error = errorName + ": " + info.Header + " - " + info.Description, ErrorCode = info.Code };
            }

            if (metricCell && !string.IsNullOrWhiteSpace(typedError))
            {
                return new MetricCellEvaluation { Error = errorName + ": " + typedError };
            }

            return new MetricCellEvaluation { Error = errorName };
        }

        /// <summary>The recorded fetch failures of the given query keys.</summary>
        public static List<QueryFetchFailure> FailuresOf(ConcurrentDictionary<string, QueryFetchFailure> failedQueries, IEnumerable<string> keys)
        {
            var failures = new List<QueryFetchFailure>();
            if (failedQueries == null || keys == null)
            {
                return failures;
            }

            foreach (string key in keys.Where(k => k != null).Distinct())
            {
                if (failedQueries.TryGetValue(key, out QueryFetchFailure failure) && failure != null)
                {
                    failures.Add(failure);
                }
            }
            return failures;
        }

        /// <summary>The catalog code a failed query reported as its reason; null when none did.</summary>
        public static string FailedQueryErrorCode(IEnumerable<QueryFetchFailure> failures)
        {
            QueryFetchFailure coded = failures?.FirstOrDefault(f => MetricErrorCatalog.IsListed(f?.Reason?.Trim()));
            return coded == null ? null : MetricErrorCatalog.Get(coded.Reason.Trim()).Code;
        }

        /// <summary>The first failed query's reason that is not a catalog code (the server's rejection); null when none.</summary>
        public static string FailedQueryRejection(IEnumerable<QueryFetchFailure> failures)
        {
            return failures?
                .Select(f => f?.Reason?.Trim())
                .FirstOrDefault(r => !string.IsNullOrEmpty(r) && !MetricErrorCatalog.IsListed(r));
        }

        /// <summary>
        /// The metric error code recorded for the cell at <paramref name="location"/> ("[Book.xlsx]Sheet!A1");
        /// null when none is recorded there.
        /// </summary>
        public static string CellErrorCode(IEnumerable<DataError> errors, string location)
        {
            if (errors == null || string.IsNullOrEmpty(location))
            {
                return null;
            }

            string wanted = WithoutDollars(location);
            DataError recorded = errors.FirstOrDefault(e => e != null
                && (e.DataErrorType == DataErrorType.UnresolvedMetric || e.DataErrorType == DataErrorType.MetricPlaceholderSlot)
                && !string.IsNullOrEmpty(e.Address)
                && string.Equals(WithoutDollars(e.Address), wanted, StringComparison.OrdinalIgnoreCase));
            return recorded == null ? null : MetricErrorCatalog.Get(recorded.ErrorInfo).Code;
        }

        /// <summary>
        /// The recorded cell code while it still holds: once every query of the cell was answered after
        /// failing, the code is stale and none is answered.
        /// </summary>
        public static string LiveCellErrorCode(string recordedCode, Widget metric, IReadOnlyCollection<string> keys)
        {
            if (recordedCode == null || metric == null || keys == null || keys.Count == 0)
            {
                return recordedCode;
            }
            return keys.All(k => metric.RecoveredQueries.ContainsKey(k)) ? null : recordedCode;
        }

        private static string WithoutDollars(string address) => address.Replace("$", string.Empty).Trim();
    }
}
