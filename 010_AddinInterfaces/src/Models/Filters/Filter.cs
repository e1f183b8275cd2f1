/*
 * Models a slicer filter tied to a widget and works out, from a cell's formula, which filter that
 * cell holds. The widget key and field id feed the generated name and value named-range names, the
 * key passed to the filter function, and the ribbon key. GetFilterBaseInfoFromFormula finds which
 * add-in function the formula calls and gets an argument list from
 * AddinTasks.RunNewDrFunctionAsObjectList or the test hook. It then turns that list into a
 * FilterBaseInfo for a table, function, old or global filter.
 */
using System.Runtime.Serialization;
using AddinInterfaces.Models.Widgets;
using ExcelExtensions;
using Microsoft.Office.Interop.Excel;
using DotNetUtils;
using AddinInterfaces.Interfaces;

namespace AddinInterfaces.Models.Filters
{
    /// <summary>
    /// Represents a possible slicer filter that you can choose in a filter drop down box
    /// </summary>
    [DataContract]
    public class Filter : FilterBase
    {
        public static string FILTER_ALL = "All";

        /// <summary>The filter takes its value from the workbook's date picker.</summary>
        [DataMember(Name = "is_connected_to_datepicker")]
        public bool? IsConnectedToDatepicker { get; set; }

        public static string FILTER_NAME_RANGE_TEMPLATE = "dr_filter_";
        public static string FILTER_NAME_NAME_RANGE_TEMPLATE = "dr_name_filter_";

        public Filter()
        {
        }

        public Filter(Axis a)
        {
            __Field = a.Id;
            Name = a.Name;
            Type = a.Type;
        }

        /// <summary>
        /// Both prefixes are tested because the name prefix does not begin with the value prefix;
        /// the comparison is case-sensitive.
        /// </summary>
        public static bool IsFilterNameRange(string name)
        {
            return name.StartsWith(FILTER_NAME_RANGE_TEMPLATE) ||
                   name.StartsWith(FILTER_NAME_NAME_RANGE_TEMPLATE);
        }

        public static string GenerateNameNamedRange(string widgetKey)
        {
            return FILTER_NAME_NAME_RANGE_TEMPLATE + widgetKey + "_";
        }

        public static string GenerateValueNamedRange(string widgetKey)
        {
            return FILTER_NAME_RANGE_TEMPLATE + widgetKey + "_";
        }

        public static string GenerateNameNamedRange(string widgetKey, int fieldId)
        {
            return $"{GenerateNameNamedRange(widgetKey)}{fieldId}";
        }

        /// <summary>
        /// Unlike the name version, this adds a second underscore: for widget key "w1" and field 5
        /// the value range is "dr_filter_w1__5" while the name range is "dr_name_filter_w1_5".
        /// </summary>
        public static string GenerateValueNamedRange(string widgetKey, int fieldId)
        {
            return $"{GenerateValueNamedRange(widgetKey)}_{fieldId}";
        }

        public override int Id => __Field;
        public override bool IsGlobal => false;
        public string WidgetKey { get; set; }

        public override string ValueNamedRange => GenerateValueNamedRange(WidgetKey, Id);
        public override string NameNamedRange => GenerateNameNamedRange(WidgetKey, Id);
        public override string KeyForFilterFunction => WidgetKey;

        public override string TypeName => "Widget " + FilterOrList;

        public override string ControlledNamedRange => null;
        /// <summary>
        /// Joins the table and field ids, e.g. table 12 and field 5 give "12_5".
        /// </summary>
        public override string KeyForRibbon => $"{TableId}_{Id}";

        public delegate System.Collections.Generic.List<object> ArgsHook();

        public static FilterBaseInfo GetFilterBaseInfoFromFormula(string file, Range cell, Application app,
			string oldFormula,
			string globalFormula,
			string oldFormulaGlobal,
			string newFormula,
			string tableFormula,
			string tableListFormula,
			string functionFormula,
			string functionListFormula,
			string tableListFormulaDate,
			string functionListFormulaDate,
			IAddinTasks AddinTasks,
			ArgsHook hook = null)
		{
			// A blank or missing formula means the cell holds no filter.
			string formula = cell.TryGetFormula();
			if (StringUtils.IsNullOrWhiteSpace(formula))
			{
				return null;
			}

			bool isGlobal = false;
			bool isTable = false;
			bool isFunction = false;
			string func = null;

			// Checks run in this order, and the first function name found anywhere in the formula,
			// ignoring case and followed by "(", wins; a formula that calls none of them returns
			// null below.
			if (StringUtils.IndexNoCase(formula, oldFormula + "(") > -1)
			{
				func = oldFormula;
			}
			else if (StringUtils.IndexNoCase(formula, globalFormula + "(") > -1)
			{
				func = globalFormula;
				isGlobal = true;
			}
			else if (StringUtils.IndexNoCase(formula, oldFormulaGlobal + "(") > -1)
			{
				func = oldFormulaGlobal;
				isGlobal = true;
			}
			else if (StringUtils.IndexNoCase(formula, tableFormula + "(") > -1)
			{
				func = tableFormula;
				isTable = true;
			}
			else if (StringUtils.IndexNoCase(formula, tableListFormula + "(") > -1)
			{
				func = tableListFormula;
				isTable = true;
			}
			else if (StringUtils.IndexNoCase(formula, tableListFormulaDate + "(") > -1)
			{
				func = tableListFormulaDate;
				isTable = true;
			}
			else if (StringUtils.IndexNoCase(formula, functionFormula + "(") > -1)
			{
				func = functionFormula;
				isFunction = true;
			}
			else if (StringUtils.IndexNoCase(formula, functionListFormula + "(") > -1)
			{
				func = functionListFormula;
				isFunction = true;
			}
			else if (StringUtils.IndexNoCase(formula, functionListFormulaDate + "(") > -1)
			{
				func = functionListFormulaDate;
				isFunction = true;
			}

			if (StringUtils.IsNullOrWhiteSpace(func))
			{
				return null;
			}

			// Hook is used in test only - otherwise runs the formula
			var args = hook != null ? hook() : AddinTasks.RunNewDrFunctionAsObjectList(cell, app, func, newFormula);

			// A null argument list, from the run or from the hook, means there is no filter info.
			if (args == null)
			{
				return null;
			}

			// Table and function filters take the widget key from the first argument and the field
			// id from the second.
			if (isTable | isFunction)
			{
				return new FilterBaseInfo(
					new WidgetBaseInfo(file, args[0].ToString(), isFunction, false),
					args[1].ToString().ToIntOrZero(), false)
				{ IsTable = isTable, IsFunction = isFunction };
			}

			// old filter.
			if (!isGlobal)
			{
				// Old widget filters carry the field id in the third argument, not the second.
				return new FilterBaseInfo(new WidgetBaseInfo(file, args[0].ToString(), false, false),
					args[2].ToString().ToIntOrZero(), false);
			}

			// Global filter
			return new FilterBaseInfo(null, args[0].ToString().ToIntOrZero(), true);
		}
	}
}
