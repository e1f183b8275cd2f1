/*
 * Turns JSON responses for an Excel add-in into DataTables, value trees and flat lookup
 * dictionaries, and maps null, DBNull and empty values to marker strings.
 * ToDataTableAndUniqueValues creates columns from the schema and fills them through
 * PopulateDataTable. That step marks axes missing from a record as totals. Each row then goes
 * through BuildUniqueValuesAndFlatData, which builds the row and column trees and a FlatData map
 * keyed by the joined axis indexes. BuildFunctionData groups function query results by client key
 * and adds zero entries for keys the function lists as missing. Long loops hand control to the UI
 * every 1000 items and stop once the context's cancellation token is set.
 */
using DotNetUtils;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Net;
using System.Globalization;
using XlConsolidationFunction = Microsoft.Office.Interop.Excel.XlConsolidationFunction;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Widgets;
using AddinInterfaces.Models.Functions;
using AddinInterfaces.Interfaces;
using Talvezo.DotNet.WinUtils;

namespace AddinInterfaces
{
	public static class DataProcessingExtensions
	{
		/// <summary>
		/// Marker used for empty or whitespace-only values, while Null below stands for null,
		/// DBNull or a JSON null. Both are matched by exact, case-sensitive equality in
		/// IsBlankString and IsNullString.
		/// </summary>
		public static string Blank = "[blank]";
		public static string Null = "[null]";
		/// <summary>
		/// "*" and DrTotalOld are accepted as total markers without regard to case. DrTotalNumber
		/// and its string form mark totals in numeric, date and bool axes.
		/// </summary>
		public static string DrAllValues = "*";
		public static string DrTotalOld = "[DrTotal]";
		public static string DrTotalNumberStr = "-987654311";
		public static int DrTotalNumber = -987654311;
		public static string MultiValueSeparator = ",";
		public static string Dr_Value = "Dr_Value";
		public static string DefaultAgg = "DEFAULT";

		/// <summary>
		/// SplitParams splits on this character, while ParamsJoin is what MakeKey and MakeVal put
		/// between parts.
		/// </summary>
		public static char ParamsSplit = '|';

		public static string ParamsJoin = "_";
		/// <summary>
		/// Fixed en-US culture, so that decimal parsing does not depend on the machine's regional
		/// settings. Passing false ignores any user overrides of that culture.
		/// </summary>
		public static CultureInfo _cultureInfo = new CultureInfo("en-US", false);

		/// <summary>
		/// BuildUniqueValuesAndFlatData appends axis indexes to the FlatData key only while this is
		/// true. When it is false, every row's key is empty.
		/// </summary>
		public static bool ConvertDatesToExcelDate = true;

		public static string[] SplitParams(this string s)
		{
			// Null or whitespace gives an empty array instead of an array holding one empty
			// element.
			if (s.IsNullOrWhiteSpace()) return new string[0];
			return s.Split(ParamsSplit);
		}

		public static bool IsDrTotalStr(this string val)
		{
			return DrAllValues.CmpNoCase(val) || DrTotalOld.CmpNoCase(val);
		}

		public static bool IsDrTotalValue(this string val)
		{
			if (val.IsNullOrWhiteSpace()) return false;
			// The numeric marker is matched only as an exact string: "-987654311" counts as a
			// total, "-987654311.0" does not.
			return IsDrTotalStr(val) || DrTotalNumberStr == val;
		}

		/// <summary>
		/// A missing value or a JSON null gives the Null marker, and empty or whitespace text gives
		/// Blank. Any other token keeps its ToString text, so the number 5 gives "5".
		/// </summary>
		public static string ToStringValueOrDefaultInvalid(this JProperty o)
		{
			if (o?.Value == null) return Null;

			if (o.Value.Type == JTokenType.Null) return Null;
			var val = o.Value.ToString();
			if (!val.IsNullOrWhiteSpace()) return val;
			return Blank;
		}

		public static string ToStringValueOrDefaultInvalid(this object o)
		{
			if (o == null || o == DBNull.Value) return Null;
			var val = o.ToString();
			if (!val.IsNullOrWhiteSpace()) return val;
			return Blank;
		}

		/// <summary>
		/// Returns object because the result is either a marker string or a decimal. Input that
		/// already carries a marker passes through unchanged, whitespace gives Blank, and anything
		/// else is parsed with the en-US culture.
		/// </summary>
		public static object ToDecimalFromString(this string str)
		{
			if (str == null) return Null;
			if (str.IsBlankOrNull()) return str;
			if (!str.IsNullOrWhiteSpace()) return str.ToDecimalOrZero(_cultureInfo);

			return Blank;
		}

		public static object ToBoolFromString(this string str)
		{
			if (str == null) return Null;
			if (str.IsBlankOrNull()) return str;
			if (!str.IsNullOrWhiteSpace()) return str.ToBool();

			return Blank;
		}

		/// <summary>
		/// Reads the value as a Unix timestamp, converts it to UTC and formats it with the current
		/// culture's short date pattern. Marker strings pass through unchanged.
		/// </summary>
		public static string ToStringDateTimeValueOrDefault(this object o)
		{
			if (o == null) return Null;
			string val = o.ToString();
			if (IsBlankOrNull(val)) return val;
			if (!val.IsNullOrWhiteSpace()) return (val.ToLongOrZero()).UnixTimestampToUtcDateTime().ToString(CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern);
			return Blank;
		}

		/// <summary>
		/// Same path as above, but returns Excel's OLE Automation date number as text.
		/// </summary>
		public static string ToExcelStringDateTimeValueOrDefault(this object o)
		{
			if (o == null) return Null;
			string val = o.ToString();
			if (IsBlankOrNull(val)) return val;
			if (!val.IsNullOrWhiteSpace()) return (val.ToLongOrZero()).UnixTimestampToUtcDateTime().ToOADate().ToString();
			return Blank;
		}

		public static string ToStringLongValueOrDefault(this object o)
		{
			if (o == null) return Null;
			string val = o.ToString();
			if (IsBlankOrNull(val)) return val;
			if (!val.IsNullOrWhiteSpace()) return val.ToLongOrZero().ToString();
			return Blank;
		}

		public static string ToStringDecimalValueOrDefault(this object o)
		{
			if (o == null) return Null;
			string val = o.ToString();
			if (IsBlankOrNull(val)) return val;
			if (!val.IsNullOrWhiteSpace()) return val.ToDecimalOrZero(_cultureInfo).ToString();
			return Blank;
		}

		/// <summary>
		/// Accepts "true"/"1" and "false"/"0" without regard to case. Any other text, including
		/// whitespace, returns null rather than a marker.
		/// </summary>
		public static string ToBoolValueOrNull(this object o)
		{
			if (o == null) return Null;
			string val = o.ToString();
			if (IsBlankOrNull(val)) return val;
			switch (val.ToLower())
			{
				case "true":
				case "1":
					return StringUtils.True;
				case "false":
				case "0":
					return StringUtils.False;
			}

			return null;
		}

		public static string ToStringValueOrDefault(this string str)
		{
			// Only an exactly empty string becomes Blank; whitespace-only text is returned as it
			// is.
			return str == null ? Null : (str == String.Empty ? Blank : str);
		}

		public static bool IsBlankOrNull(this string str)
		{
			return str.IsBlankString() || str.IsNullString();
		}

		public static bool IsBlankString(this string str)
		{
			return str != null && str == Blank;
		}

		public static bool IsNullString(this string str)
		{
			return str != null && str == Null;
		}

		/// <summary>
		/// Every table built here gets the string column dr_file_name, unless a column with that
		/// name already exists.
		/// </summary>
		private static void AddServiceColumns(DataTable dataTable)
		{
			dataTable.AddColumnIfNotExists("dr_file_name", typeof(string));
		}

		private static DataTable CreateColumns(List<Axis> axises)
		{
			var table = new DataTable();

			axises.ForEach(
				f => table.AddColumnIfNotExists(f.Name, f.ToType())
				);

			AddServiceColumns(table);

			return table;
		}

		/// <summary>
		/// Columns are added in this order: row axes, column axes, the service column, then the
		/// values column. With no values object the table has no value column, and this is only
		/// logged.
		/// </summary>
		private static DataTable CreateColumns(WidgetSchema schema, Val valuesObject)
		{
			var table = new DataTable();

			schema.Rows.ForEach(
				r => table.AddColumnIfNotExists(r.Name, r.ToType())
				);

			schema.Cols.ForEach(
				c => table.AddColumnIfNotExists(c.Name, c.ToType())
				);

			AddServiceColumns(table);

			if (valuesObject != null)
			{
				table.AddColumnIfNotExists(valuesObject.Name, Models.Types.ToType(valuesObject.Type));
			}
			else
			{
				LogHelper.Error("Values field does not exist.");
			}

			return table;
		}

		/// <summary>
		/// Writes the constant "Values" into the synthetic default axis of every row, so that axis
		/// forms a single group in the trees. Nothing happens when the schema has no default axis.
		/// </summary>
		private static void AddDefaultDataIfNeeded(DataTable dt, Axis defaultRow)
		{
			if (defaultRow == null) return;
			foreach (DataRow dr in dt.Rows)
			{
				dr[defaultRow.Name] = "Values";
			}
		}

		/// <summary>
		/// Builds a flat table for drill-down with the axis columns, dr_file_name and a Dr_Value
		/// column typed from valuesColumnType. No axis list is passed on, so fields missing from a
		/// record stay empty instead of getting total markers.
		/// </summary>
		public static DataTable ToDataTableForDrillDown(this ICallContext context, JArray jArray, List<Axis> axis, string valuesColumnName, string valuesColumnType, string valuesColumnAggregator)
		{
			LogHelper.Info("Create columns");
			
			DataTable dataTable = CreateColumns(axis);

			dataTable.AddColumnIfNotExists(Dr_Value, valuesColumnType.ToType());

			PopulateDataTable(context, jArray, dataTable, valuesColumnName, valuesColumnAggregator);

			return dataTable;
		}

		/// <summary>
		/// Joins a JSON array of strings as HTML-decoded items separated by ", ", so
		/// ["a","b&amp;amp;c"] gives "a, b&amp;c". If conversion to a string list throws, the error
		/// is logged and "" is returned.
		/// </summary>
		private static string ToArrayString(JProperty jProp)
		{
			try
			{
				var values = jProp.Value.ToObject<List<string>>();
				var val = string.Join(", ", values.Select(
					(k) => k.HtmlDecode()
					));
				return val;
			}
			catch (Exception exc)
			{
				exc.LogExceptionError("ToArrayString");
			}
			return "";
		}

		/// <summary>
		/// Adds one DataRow per array element and matches HTML-decoded property names to column
		/// names; properties without a matching column are ignored. When a values column name is
		/// given, the other columns take the axis path and the values column takes the value path.
		/// With no name, every property takes the value path.
		/// </summary>
		private static void PopulateDataTable(ICallContext context, JArray jArray, DataTable dataTable, string valuesColumnName, string valuesColumnAggregator, List<Axis> allAxises = null)
		{
			LogHelper.Info("Start PopulateDataTable");
			bool isCounting = !valuesColumnName.IsNullOrWhiteSpace();
			// Reused for every row: it is refilled with all axes, an axis is removed when its
			// property is seen, and any axis left over gets a total marker.
			var emptyAxises = new List<Axis>(allAxises.IsNullOrEmpty() ? 0 : allAxises.Count);
			bool aggExists = dataTable.Columns[Dr_Value] != null;
			// A null aggregator gives xlSum, so Dr_Value copies the value unless the aggregator is
			// a count.
			var aggFunction = ToConsolidationFunction(valuesColumnAggregator);
			int iterations = 0;
			foreach (var jToken in jArray)
			{
				var dataRow = dataTable.NewRow();
				if (allAxises != null)
				{
					emptyAxises.AddRange(allAxises);
				}
				// Lets the UI process pending messages at row 1000, 2000 and so on, so long loads
				// do not freeze it.
				if (++iterations % 1000 == 0)
				{
					context.UI.DoEvents();
				}

				// On cancellation the rows already added stay in the table, and the current row is
				// dropped.
				if (context.Cts.IsCancellationRequested)
				{
					return;
				}

				foreach (var jProp in jToken)
				{
					var prop = jProp as JProperty;
					if (prop == null) continue;
					var name = WebUtility.HtmlDecode(prop.Name);
					try
					{
						var dc = dataRow.Table.Columns[name];
						if (dc == null)
						{
							continue;
						}
						emptyAxises.RemoveAll(b => b.Name == name);
						if (isCounting && valuesColumnName != name)
						{
							// String axis columns get HTML-decoded text, with a JSON null turned
							// into the Null marker and empty text into Blank. Other token types
							// are stored unchanged.
							if (dc.DataType == typeof(string))
							{
								dataRow[name] = prop.Value.Type == JTokenType.String || prop.Value.Type == JTokenType.Null
									? WebUtility.HtmlDecode(prop.ToStringValueOrDefaultInvalid())
									: prop.Value;
							}
							else
							{
								// Non-string axis columns get DBNull for string or null tokens and
								// joined text for arrays.
								if (prop.Value.Type == JTokenType.String || prop.Value.Type == JTokenType.Null)
								{
									dataRow[name] = DBNull.Value;
								}
								else if (prop.Value.Type == JTokenType.Array)
								{
									dataRow[name] = ToArrayString(prop);
								}
								else
								{
									dataRow[name] = prop.Value;
								}
							}
						}
						else
						{
							if (prop.Value.Type == JTokenType.String)
							{
								dataRow[name] = WebUtility.HtmlDecode(prop.ToStringValueOrDefaultInvalid());
							}
							else if (prop.Value.Type == JTokenType.Array)
							{
								dataRow[name] = ToArrayString(prop);
							}
							else
							{
								dataRow[name] = prop.Value;
							}
							try
							{
								// When the table has a Dr_Value column, it gets 1 for a count
								// aggregation and otherwise a copy of the value just stored.
								// Failures at this step are only logged.
								if (aggExists)
								{
									if (aggFunction == XlConsolidationFunction.xlCount)
									{
										dataRow[Dr_Value] = 1;
									}
									else
									{
										dataRow[Dr_Value] = dataRow[name];
									}
								}
							}
							catch (Exception exc)
							{
								exc.LogExceptionWarn("Setting aggregator type");
							}
						}
					}
					catch (Exception)
					{
						// Any failure while storing a property leaves that cell DBNull, and
						// processing moves on to the next property.
						dataRow[name] = DBNull.Value;
						continue;
					}
				}

				// for columns that are missing from response (not errors) we put a total marker to let other functions process it.
				emptyAxises.ForEach(agg =>
				{
					// Numeric, date and bool axes get the numeric total marker; all other axes get
					// "*".
					if (agg.DataType == DataType.Float || agg.DataType == DataType.Date || agg.DataType == DataType.Integer || agg.DataType == DataType.Bool)
					{
						dataRow[agg.Name] = DrTotalNumber;
					}
					else
					{
						dataRow[agg.Name] = DrAllValues;

					}
				}
				);

				dataTable.Rows.Add(dataRow);
				// Emptied so the next row starts again from the full axis list.
				emptyAxises.Clear();
			}
			LogHelper.Info("End PopulateDataTable");
		}

		/// <summary>
		/// Deserializes a table-mode response and links each field to the schema axis with the same
		/// id, logging any field that has no match. Date pivot fields have their value parsed as a
		/// timestamp into ValueTs. OrderedFields holds the non-pivot fields first, then the pivot
		/// fields, and SetColIndexes numbers them in that order. Empty content or "[]" gives the
		/// empty result.
		/// </summary>
		public static WidgetProcessedData ToDataTableAndUniqueValuesTableNew(this ICallContext context, string content, WidgetSchema schema, Val valueObject)
		{
			if (content.IsNullOrWhiteSpace() || content == "[]")
			{
				return WidgetProcessedData.CreateEmpty();
			}

			LogHelper.Info("Building widget from JSON, for table mode.");
			var pd = new WidgetProcessedData()
			{
				WidgetDataForTable = Utils.DeserializeJSON<WidgetDataForTable>(content)
			};
			// If deserialization gives null, decoding and field setup are skipped, but the values
			// object is still set when the schema has values.
			pd.WidgetDataForTable?.DoDecode();
			if (pd.WidgetDataForTable != null)
			{
				pd.WidgetDataForTable.Fields.FixDRValueField();
				pd.WidgetDataForTable.ExTableId = schema.Id;
				foreach (var field in pd.WidgetDataForTable.Fields)
				{
					field.SchemaAxis = schema.GetFunctionFieldById(field.Field);
					if (field.SchemaAxis == null)
					{
						LogHelper.Error($"Can't find axis id={field.Field}, name={field.Name} in widget={schema.Id}");
					}
					field.ExTableId = schema.Id;
					if (field.SchemaAxis != null && field.SchemaAxis.DataType == DataType.Date && field.IsPivot)
					{
						field.ValueTs = field.Value.ToString().ToLongOrZero();
					}
				}
				pd.WidgetDataForTable.OrderedFields.AddRange((from a in pd.WidgetDataForTable.Fields where a.IsPivot == false select a));

				var pivots = pd.WidgetDataForTable.Fields.Where(a => a.IsPivot).ToList();
				if (!pivots.IsNullOrEmpty())
				{
					// The first pivot's sorting orders all pivots. Entries whose display format
					// matches no pivot are removed before the sort.
					var sorting = pivots[0].Sorting;
					if (sorting != null)
					{
						sorting.FilterNonExisting((from k in pivots select k.DisplayFormat).ToList());
						pivots.Sort(new WidgetTableFieldSort(sorting, pivots[0].DataType));
					}
					pd.WidgetDataForTable.OrderedFields.AddRange(pivots);
				}

				pd.WidgetDataForTable.OrderedFields.SetColIndexes();
				context.UI.DoEvents();
			}

			if (schema.Values != null)
			{
				schema.SetValuesObject(valueObject);
			}

			LogHelper.Info("Create columns");

			return pd;
		}

		/// <summary>
		/// Empty content gives a result with empty Fields and Data. Otherwise the schema returned
		/// by ToSchema receives the values object; the caller's own reference is not replaced.
		/// </summary>
		public static WidgetProcessedData ToDataTableAndUniqueValuesTable(ICallContext context, string widgetKey, string content, WidgetSchema schema, Val valueObject)
		{
			if (content.IsNullOrWhiteSpace() || content == "[]")
			{
				return new WidgetProcessedData() 
				{ 
					WidgetDataForTable = new WidgetDataForTable() 
					{ 
						Fields = new WidgetTableFields(), 
						Data = new Models.DataRowsList() 
					} 
				};
			}

			var pd = new WidgetProcessedData() { WidgetDataForTable = Utils.DeserializeJSON<WidgetDataForTable>(content) };

			schema = pd.WidgetDataForTable.Fields.ToSchema(schema, widgetKey);
			context.UI.DoEvents();

			LogHelper.Info("Building widget from JSON, for table mode.");

			schema.SetValuesObject(valueObject);

			LogHelper.Info("Create columns");

			return pd;
		}

		/// <summary>
		/// Builds pivot data in order: default axes, columns, filled rows with total markers,
		/// column indexes, then one pass that threads each row through the row tree and the column
		/// tree. Returns null if cancelled before that pass ends, and the unsorted result if
		/// cancelled after it.
		/// </summary>
		public static WidgetProcessedData ToDataTableAndUniqueValues(ICallContext context, JArray jArray, WidgetSchema schema, Val valueObject)
		{
			if (context.Cts.IsCancellationRequested)
			{
				return null;
			}

			context.UI.DoEvents();

			LogHelper.Info("Building widget from JSON.");

			schema.Rows.AddDefaultIfNeeded();
			schema.Cols.AddDefaultIfNeeded();

			schema.SetValuesObject(valueObject);

			LogHelper.Info("Create columns");

			DataTable dataTable = CreateColumns(schema, valueObject);

			var valuesColumnName = valueObject.Name;

			LogHelper.Info("Creating DataTable");

			PopulateDataTable(context, jArray, dataTable, valuesColumnName, null, schema.AllAxises);

			if (context.Cts.IsCancellationRequested)
			{
				return null;
			}

			LogHelper.Info("AddDefaultDataIfNeeded");

			AddDefaultDataIfNeeded(dataTable, schema.Rows.DefaultAxis);

			AddDefaultDataIfNeeded(dataTable, schema.Cols.DefaultAxis);

			if (context.Cts.IsCancellationRequested)
			{
				return null;
			}
			var pd = new WidgetProcessedData();

			// Shared buffer, cleared for each row. Both tree calls append to it, so the key covers
			// the row axes first and then the column axes.
			var key = new StringBuilder(512);

			LogHelper.Info($"Build column indexes. Column count={dataTable.Columns.Count}");
			// Has to run before the loop, which reads each cell through the axis's
			// DataTableColumnIndex.
			schema.BuildColumnIndexes(dataTable.Columns);

			LogHelper.Info($"Build unique values. Rows count={dataTable.Rows.Count}");
			int iterations = 0;
			foreach (DataRow row in dataTable.Rows)
			{
				key.Clear();
				if (context.Cts.IsCancellationRequested)
				{
					return null;
				}
				if (++iterations % 1000 == 0)
				{
					context.UI.DoEvents();
				}

				pd.FlatRows.LeafRecordsCount += BuildUniqueValuesAndFlatData(row, pd.Rows, schema.Rows, key, pd.FlatRows);
				pd.FlatCols.LeafRecordsCount += BuildUniqueValuesAndFlatData(row, pd.Cols, schema.Cols, key, pd.FlatCols);
				var val = row.ItemArray[valueObject.DataTableColumnIndex];
				// With parts A and B the buffer holds "A_B_" and the key becomes "A_B". A later
				// row with the same key overwrites the earlier value.
				var fullKey = key.ToString().TrimEnd('_');
				pd.FlatData[fullKey] = val;
			}

			LogHelper.Info($"End Build unique values. Leaf Cols={pd.FlatCols.LeafRecordsCount} Leaf Rows={pd.FlatRows.LeafRecordsCount}");

			if (context.Cts.IsCancellationRequested)
			{
				return pd;
			}

			LogHelper.Info("Sorting rows");
			// Sorting waits until every row has been inserted, so it runs once per tree instead of
			// once per insert.
			pd.Rows.DoSort();

			LogHelper.Info("Sorting cols");
			pd.Cols.DoSort();

			LogHelper.Info("END Building widget from JSON.");
			return pd;
		}

		/// <summary>
		/// COUNT and COUNT_UNIQUE map to xlCount, SUM and AVERAGE map to their functions, all
		/// without regard to case. Null, empty or any other name falls back to xlSum.
		/// </summary>
		public static XlConsolidationFunction ToConsolidationFunction(string aggregator)
		{
			if (!aggregator.IsNullOrWhiteSpace())
			{
				if (aggregator.CmpNoCase("COUNT") || aggregator.CmpNoCase("COUNT_UNIQUE"))
				{
					return XlConsolidationFunction.xlCount;
				}
				if (aggregator.CmpNoCase("SUM"))
				{
					return XlConsolidationFunction.xlSum;
				}
				if (aggregator.CmpNoCase("AVERAGE"))
				{
					return XlConsolidationFunction.xlAverage;
				}
			}
			return XlConsolidationFunction.xlSum;
		}

		/// <summary>
		/// The context is not used; this overload only forwards the call.
		/// </summary>
		public static WidgetProcessedData BuildFunctionData(this ICallContext context, Widget function, FunctionDataResponse response, Dictionary<string, string> keyToAddress)
			=> BuildFunctionData(function, response, keyToAddress);

		/// <summary>
		/// For each query result this records performance data, HTML-decoded error messages with
		/// the cell address from keyToAddress ("" if unknown), and a map from AllKeys to normalized
		/// values per client key. Null values are skipped and the first value for a key wins. Error
		/// lists ignore the case of the client key.
		/// </summary>
		public static WidgetProcessedData BuildFunctionData(Widget function, FunctionDataResponse response, Dictionary<string, string> keyToAddress)
		{
			// we treat missing, not just any error from the addin as missing.
			var missingErrors = function.ClientKeyToMissingValues;
			var result = new WidgetProcessedData()
			{
				FlatDataNew = new NewFunctionData(),
				NewFunctionErrors = new Dictionary<string, FunctionErrorDataList>(StringComparer.InvariantCultureIgnoreCase)
			};
			foreach (var queryResult in response.QueryResults)
			{
				if (!queryResult.ClientKey.IsNullOrWhiteSpace())
				{
					result.PerformanceData[queryResult.ClientKey] = queryResult.Performance;
				}
				bool itemQueryError = queryResult.QueryError != null;
				if (itemQueryError)
				{
					if (!result.NewFunctionErrors.ContainsKey(queryResult.ClientKey))
					{
						result.NewFunctionErrors[queryResult.ClientKey] = new FunctionErrorDataList();
					}
					result.NewFunctionErrors[queryResult.ClientKey].Add(new FunctionErrorData() { Message = queryResult.QueryError.Msg.HtmlDecode(), FullAddress = keyToAddress != null && keyToAddress.ContainsKey(queryResult.ClientKey) ? keyToAddress[queryResult.ClientKey] : "" });
				}

				if (!result.FlatDataNew.ContainsKey(queryResult.ClientKey))
				{
					result.FlatDataNew[queryResult.ClientKey] = new FlatDataCaseSensitive();
				}

				foreach (var keyValuePair in queryResult.Res.Where(v => v.Value != null))
				{
					var v = keyValuePair;
					var key = v.AllKeys;
					if (!result.FlatDataNew[queryResult.ClientKey].ContainsKey(v.AllKeys))
					{
						// Unique-value aggregations drop null array items before joining.
						result.FlatDataNew[queryResult.ClientKey].Add(key, ToNormalizedValue(v.Value, function.Schema.FunctionAggType == FunctionAggType.UniqueValues));
					}
				}
			}

			// add missing errors
			foreach (var clientKey in missingErrors.Keys)
			{
				if (!result.FlatDataNew.ContainsKey(clientKey))
				{
					result.FlatDataNew[clientKey] = new FlatDataCaseSensitive();
				}
				foreach (var k in missingErrors[clientKey])
				{
					if (!result.FlatDataNew[clientKey].ContainsKey(k))
					{
						result.FlatDataNew[clientKey].Add(k, 0);
					}

				}
			}

			return result;
		}

		/// <summary>
		/// Walks the axes from rootNode, reusing a child whose Value equals the cell's
		/// marker-normalized text, or adding a new ValueNode to both the tree and flatList. A
		/// total-marked cell still adds to the key but does not descend, so deeper values attach to
		/// the current node. Returns 1 when the row creates a new leaf and 0 otherwise. An axis
		/// that throws is logged and skipped without advancing the level.
		/// </summary>
		private static int BuildUniqueValuesAndFlatData<T>(DataRow row, ValueNode rootNode, List<T> axises, StringBuilder key, List<ValueNode> flatList) where T : Axis
		{
			var totalLeafs = 0;

			var node = rootNode;
			int level = 1;
			foreach (var axis in axises)
			{
				try
				{
					var islast = level == axises.Count;

					var val = row.ItemArray[axis.DataTableColumnIndex];
					var valStr = val.ToStringValueOrDefaultInvalid();
					var isDrTotal = valStr.IsDrTotalValue();
					if (isDrTotal)
					{
						valStr = DrAllValues;
					}
					if (ConvertDatesToExcelDate)
					{
						key.AppendTwo(axis.ToIndex(valStr), "_");
					}

					if (!isDrTotal)
					{
						// Linear search through the children. Null and DBNull both compare as
						// "[null]".
						var vn = node.UniqueValues.FirstOrDefault(z => z.Value == valStr);

						if (vn == null)
						{
							vn = new ValueNode()
							{
								Axis = axis,
								ParentNode = node,
								Value = valStr,
								DisplayValue = axis.FormatValue(val),
								Key = axis.Name + "_" + (val != null ? val.ToString() : null),
								Level = level,
								Leaf = islast
							};

							if (islast)
							{
								totalLeafs++;
							}
							node.UniqueValues.Add(vn);
							flatList.Add(vn);
						}

						node = vn;
					}
					level++;
				}
				catch (Exception e)
				{
					e.LogExceptionWarn($"BuildFlatData->Rows Render {axis.DataTableColumnIndex} {axis.Name}");
				}
			}
			return totalLeafs;
		}

		/// <summary>
		/// JSON arrays become HTML-decoded items joined with ",". With excludeArrayNullValues, JSON
		/// nulls are skipped, so ["a",null,"b"] gives "a,b". Strings are HTML-decoded, and any
		/// other value is returned unchanged.
		/// </summary>
		public static object ToNormalizedValue(this object val, bool excludeArrayNullValues = false)
		{
			if (val == null) return null;
			var values = val as JArray;
			if (values != null)
			{
				if (excludeArrayNullValues)
				{
					return string.Join(MultiValueSeparator, (from k in values.Values() where k.Type != JTokenType.Null select ((JToken)k).ToString().HtmlDecode()));
				}
				return string.Join(MultiValueSeparator, from k in values.Values() select k?.ToString().HtmlDecode());
			}
			if (val is string v)
			{
				return v.HtmlDecode();
			}
			return val;
		}

		/// <summary>
		/// ["a","b"] with no aggType gives "a_b_DEFAULT", and an empty array gives "_DEFAULT".
		/// </summary>
		public static string MakeKey(string[] arr, string aggType = null)
		{
			if (aggType == null)
			{
				aggType = DefaultAgg;
			}
			return string.Join(ParamsJoin, arr) + ParamsJoin + aggType;
		}

		/// <summary>
		/// Joins the elements' ToString results with "_", so [1, "x"] gives "1_x".
		/// </summary>
		public static string MakeVal(object[] arr)
		{
			return string.Join(ParamsJoin, (from a in arr select a.ToString())) ?? "";
		}
	}
}
