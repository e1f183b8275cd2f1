/*
 * Carries the outcome of processing a widget's data request: flat values for older and new-formula
 * widgets, row and column trees, table rows, per-query errors and performance summaries.
 * Widget.BuildFlatData copies these into the widget. Error entries split a "[book]sheet!cell"
 * style address into sheet name and cell address. CacheData pairs a processed result with a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DotNetUtils;
using AddinInterfaces.Models.Performance;

namespace AddinInterfaces.Models.Widgets
{
    public class FunctionErrorData
    {
        public string FullAddress { get; set; }

        public string Message { get; set; }

        /// <summary>
        /// The text between the first ']' and the first '!', e.g. "[Book.xlsx]Sales!A1" gives
        /// "Sales"; if either mark is missing the result is empty.
        /// </summary>
        public string SheetName
        {
            get
            {
                if (FullAddress.IsNullOrWhiteSpace())
                {
                    return "";
                }
                var openSquareBracketPosition = FullAddress.IndexOf("]", StringComparison.InvariantCulture);
                var closeSquareBracketPosition = FullAddress.IndexOf("!", StringComparison.InvariantCulture);
                if (openSquareBracketPosition == -1 || closeSquareBracketPosition == -1)
                {
                    return "";
                }
                return FullAddress.Substring(openSquareBracketPosition + 1, closeSquareBracketPosition - openSquareBracketPosition - 1);
            }
        }

        /// <summary>
        /// The text after the last '!', e.g. "A1" for the example above; empty when there is no
        /// '!'.
        /// </summary>
        public string Address
        {
            get
            {
                if (FullAddress.IsNullOrWhiteSpace())
                {
                    return "";
                }
                var closeSquareBracketPosition = FullAddress.LastIndexOf("!", StringComparison.InvariantCulture);
                if (closeSquareBracketPosition == -1)
                {
                    return "";
                }
                return FullAddress.Substring(closeSquareBracketPosition + 1);
            }
        }
    }

    public class FunctionErrorDataList: List<FunctionErrorData>
    {
        /// <summary>
        /// An empty list yields a new blank entry instead of null.
        /// </summary>
        public FunctionErrorData FirstOrEmpty()
        {
            if (Count == 0)
            {
                return new FunctionErrorData();
            }
            return this.FirstOrDefault();
        }
    }

    public class CacheData
    {
        public IBaseModelData Data { get; set; }

        public DateTime Time { get; set; }
    }

    public class WidgetProcessedData : IBaseModelData
    {
        public Widget SourceWidget { get; set; }

        public WidgetDataForTable WidgetDataForTable { get; set; }

        public string QueryJsonRawText { get; set; }

        /// <summary>
        /// A default instance leaves WidgetDataForTable null; this one sets it with empty fields
        /// and rows, since BuildFlatData reads its Data.Count.
        /// </summary>
        public static WidgetProcessedData CreateEmpty()
        {
            return new WidgetProcessedData() {WidgetDataForTable = new WidgetDataForTable(){Fields = new WidgetTableFields(), Data=new DataRowsList()}};
        }

        public Dictionary<string, object> FlatData { get; set; } = new Dictionary<string, object>();

        /// <summary>
        /// Copied into, or merged into, the widget's FlatDataNew by Widget.BuildFlatData.
        /// </summary>
        public NewFunctionData FlatDataNew { get; set; } = new NewFunctionData();

        public Dictionary<string, RequestPerformanceSummary> PerformanceData { get; set; } = new Dictionary<string, RequestPerformanceSummary>();

        /// <summary>
        /// BuildFlatData hands this same dictionary to the widget; NewFunctionServerErrors exposes
        /// it again here.
        /// </summary>
        public Dictionary<string, FunctionErrorDataList> NewFunctionErrors = new Dictionary<string, FunctionErrorDataList>();

        /// <summary>The query errors the server reported (BuildFunctionData fills them).</summary>
        public Dictionary<string, FunctionErrorDataList> NewFunctionServerErrors => NewFunctionErrors;

        /// <summary>The query errors the add-in found itself before or after the call.</summary>
        public Dictionary<string, FunctionErrorDataList> NewFunctionClientErrors { get; set; } = new Dictionary<string, FunctionErrorDataList>(StringComparer.InvariantCultureIgnoreCase);

        /// <summary>The values the server sent, by client key.</summary>
        public NewFunctionData AccumulatedServerFlatData => FlatDataNew;

        /// <summary>A metric response's error codes and state.</summary>
        public AddinInterfaces.Models.Functions.MetricResponseDetails Metric { get; set; }

        /// <summary>The reporting currency the values were asked in (null = the base currency).</summary>
        public string CurrencyCode { get; set; }

        /// <summary>
        /// The trees and flat lists start as empty instances rather than null.
        /// </summary>
        public ValueNode Rows { get; set; } = new ValueNode();

        public ValueNode Cols { get; set; } = new ValueNode();

        public ValueNodes FlatRows { get; set; } = new ValueNodes();

        public ValueNodes FlatCols { get; set; } = new ValueNodes();
    }
}
