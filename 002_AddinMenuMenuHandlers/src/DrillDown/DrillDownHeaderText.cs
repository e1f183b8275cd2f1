/*
 * Builds header-cell text of the form "[Name]:value" for drill-down groups and renders date-typed
 * values as short dates in a given culture. HeaderCells walks each group in order and returns one
 * row per group. A name and value pair already emitted by an earlier dimension is skipped, so a
 * row can end up empty. Value formats the raw value and, for date types, tries to reformat it as a
 * list of dates or date ranges. If any item fails to convert, the plain text is kept. Dates can
 * arrive as DateTime values, numeric Excel serials or numeric strings.
 */
using AddinInterfaces.Models;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace AddinMenu.MenuHandlers.DrillDown
{
    public static class DrillDownHeaderText
    {
        /// <summary>
        /// Separator placed between the start and end of a formatted date range.
        /// </summary>
        public const string RangeDash = " – ";

        private const string ListSeparator = ", ";

        // 1900-02-29 never existed, so Excel delivers it as the fictitious
        // serial 60 — every serial below it is one day early.
        private const double ExcelLeapDaySerial = 60;

        public static List<List<string>> HeaderCells(
            IDictionary<long, DrillDownDimensions> groups, CultureInfo culture)
        {
            // A null culture falls back to the current culture.
            culture = culture ?? CultureInfo.CurrentCulture;

            var seen = new HashSet<string>();
            var rows = new List<List<string>>();
            foreach (var group in groups.Values)
            {
                var row = new List<string>();
                foreach (var dimension in group)
                {
                    // If two groups both hold Region = East, only the first group's row gets that
                    // cell, because the key was already added.
                    if (!seen.Add(string.Format(culture, "[{0}]:{1}", dimension.Name, dimension.Value)))
                    {
                        continue;
                    }

                    row.Add(Cell(dimension, culture));
                }

                rows.Add(row);
            }

            return rows;
        }

        public static string Cell(DrillDownDimension dimension, CultureInfo culture)
        {
            return "[" + dimension.Name + "]:" + Value(dimension.Type, dimension.Value, culture);
        }

        public static string Value(string fieldType, object value, CultureInfo culture)
        {
            culture = culture ?? CultureInfo.CurrentCulture;

            var text = string.Format(culture, "{0}", value);
            // Non-date types are returned as plain text, and so are null values, which format to
            // an empty string.
            if (!Types.IsDate(fieldType) || value == null)
            {
                return text;
            }

            return TryFormatList(value, culture, out var formatted) ? formatted : text;
        }

        /// <summary>
        /// Matches a field named DATE regardless of case, outer whitespace or brackets; for
        /// example, " [date] " trims to "date". Any other name returns null.
        /// </summary>
        public static string MetricFieldType(string fieldName)
        {
            if (!string.Equals(fieldName?.Trim().Trim('[', ']'), "DATE", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            return Types.DATE_TYPE;
        }

        private static bool TryFormatList(object value, CultureInfo culture, out string text)
        {
            IEnumerable items;
            // A joined string is split on ", ", an array is read item by item, and any other value
            // is treated as a single item.
            if (value is string joined)
            {
                items = joined.Split(new[] { ListSeparator }, StringSplitOptions.None);
            }
            else if (value is Array array)
            {
                items = array.Cast<object>();
            }
            else
            {
                items = new[] { value };
            }

            var parts = new List<string>();
            foreach (var item in items)
            {
                if (!TryFormatOne(item, culture, out var part))
                {
                    text = null;
                    return false;
                }

                parts.Add(part);
            }

            text = string.Join(ListSeparator, parts);
            // An empty array yields false, so Value keeps its plain text.
            return parts.Count > 0;
        }

        private static bool TryFormatOne(object value, CultureInfo culture, out string text)
        {
            text = null;
            switch (value)
            {
                // A range must split into exactly two edges, and both must convert to dates;
                // otherwise the whole list fails.
                case string candidate when candidate.Contains(NewFunctionHelpers.RangeSeparator):
                    var edges = candidate.Split(new[] { NewFunctionHelpers.RangeSeparator }, StringSplitOptions.None);
                    if (edges.Length != 2 || !TryDate(edges[0], out var from) ||
                        !TryDate(edges[1], out var to) ||
                        !TryShort(from, culture, out var start) || !TryShort(to, culture, out var end))
                    {
                        return false;
                    }

                    text = start + RangeDash + end;
                    return true;
                default:
                    return TryDate(value, out var date) && TryShort(date, culture, out text);
            }
        }

        private static bool TryDate(object value, out DateTime date)
        {
            date = default;
            double serial;
            switch (value)
            {
                case DateTime parsed:
                    date = parsed.Date;
                    return true;
                // Numeric strings are parsed with the invariant culture and then treated as
                // serials.
                case string text when double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed):
                    serial = parsed;
                    break;
                case double _:
                case float _:
                case decimal _:
                case int _:
                case long _:
                case short _:
                    serial = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                    break;
                default:
                    return false;
            }

            // Accepts serials from 1 to 2958465 and rejects the fictitious serial 60 (any value in
            // [60, 61)). The comparisons are negated so that NaN is rejected too.
            if (!(serial >= 1) || !(serial <= 2958465) || (serial >= ExcelLeapDaySerial && serial < 61))
            {
                return false;
            }

            // Serials below 60 are shifted up one day. For example, serial 59 becomes OADate 60,
            // which is 1900-02-28, and serial 61 passes unchanged as 1900-03-01.
            date = DateTime.FromOADate(serial < ExcelLeapDaySerial ? serial + 1 : serial).Date;
            return true;
        }

        private static bool TryShort(DateTime date, CultureInfo culture, out string text)
        {
            try
            {
                // "d" is the culture's short date pattern. A date outside the culture's calendar
                // range throws, and the catch turns that into a failed conversion.
                text = date.ToString("d", culture);
                return true;
            }
            catch (ArgumentOutOfRangeException)
            {
                text = null;
                return false;
            }
        }
    }
}
