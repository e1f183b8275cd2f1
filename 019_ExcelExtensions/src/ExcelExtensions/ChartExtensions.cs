using System;
using DotNetUtils;
using Microsoft.Office.Interop.Excel;

namespace ExcelExtensions
{
    public static class ChartExtensions
    {
        /// <summary>
        /// The chart's title, or its name when it has none.
        /// </summary>
        public static string TryGetChartTitle(this Chart chart)
        {
            try
            {
                dynamic c = chart;
                if (c.HasTitle) return Convert.ToString(c.ChartTitle.Text);
            }
            catch (Exception)
            {
            }
            return chart?.Name;
        }

        /// <summary>
        /// Renames the chart object that holds the chart.
        /// </summary>
        public static bool TryRenameChart(this Chart chart, string name)
        {
            try
            {
                if (chart == null || string.IsNullOrWhiteSpace(name)) return false;
                chart.Parent.Name = name;
                return true;
            }
            catch (Exception e)
            {
                e.LogExceptionWarn($"TryRenameChart {name}");
                return false;
            }
        }
    }

    public static partial class NameExtensions
    {
        public static bool SafeDelete(this Name name)
        {
            try
            {
                name?.Delete();
                return name != null;
            }
            catch (Exception e)
            {
                e.LogExceptionWarn("SafeDelete");
                return false;
            }
        }
    }

    public static class ExcelExtensions
    {
        /// <summary>
        /// The separator between a formula's arguments: the list separator of the user's locale.
        /// </summary>
        public static string GetFunctionsSeparator()
        {
            var sep = System.Globalization.CultureInfo.CurrentCulture.TextInfo.ListSeparator;
            return string.IsNullOrEmpty(sep) ? "," : sep;
        }
    }
}
