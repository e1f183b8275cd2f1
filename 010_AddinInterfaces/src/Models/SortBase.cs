/*
 * Compares two values given as strings for sorting, choosing the rule from the axis data type and
 * the Sorting setting: natural text order up or down, month-and-year order, numeric order, or the
 * order of a custom value list. The three subclasses offer this one comparison as an IComparer for
 * strings, table fields and value nodes; the field and node comparers unwrap Value first and put a
 * null first argument first.
 */
using DotNetUtils;
using DotNetUtils.Win32;
using System.Collections.Generic;
using AddinInterfaces.Models;
using System.Text.RegularExpressions;
using System;

namespace AddinInterfaces.Models
{
    public class SortBase
    {
        /// <summary>
        /// A value's position here is its month rank: the null and blank markers (0 to 3) come
        /// before every month, and each month's spellings sit together, so "Jan" (5) ranks below
        /// "Feb" (8). A word not in the list gets -1 and ranks below all.
        /// </summary>
        protected readonly List<string> _monthsVals = new List<string>()
        {
            "[null]",
            "[null]",
            "[blank]",
            "[blank]",
            "January",
            "Jan",
            "Ja",
            "February",
            "Feb",
            "Fe",
            "March",
            "Mar",
            "Mr",
            "April",
            "Apr",
            "Ap",
            "Al",
            "May",
            "May",
            "Ma",
            "June",
            "Jun",
            "Jn",
            "July",
            "Jul",
            "Jl",
            "August",
            "Aug",
            "Au",
            "September",
            "Sept",
            "Sep",
            "Sp",
            "Se",
            "October",
            "Oct",
            "Oc",
            "November",
            "Nov",
            "No",
            "December",
            "Dec",
            "De",
        };
        protected Sorting _sorting;
        protected DataType _axisType;

        public SortBase(Sorting sorting, DataType axisType)
        {
            _sorting = sorting;
            _axisType = axisType;
        }

        public virtual int Compare(string val1, string val2)
        {
            if (_axisType == DataType.Text)
            {
                // No Sorting or an ascending one uses StrCmpLogicalW natural order, so "Item2"
                // comes before "Item10".
                if (_sorting == null || _sorting.SortType == Sorting.SortingType.smallestToLargest)
                {
                    return ShlWapi.StrCmpLogicalW(val1, val2);
                }
                else if (_sorting.SortType == Sorting.SortingType.largestToSmallest)
                {
                    return ShlWapi.StrCmpLogicalW(val2, val1);
                }
                else if (_sorting.SortType == Sorting.SortingType.dateString)
                {
                    // Plain month words compare by rank; when either value is not in the list,
                    // both are parsed as a word, a dash or space, and a 2- or 4-digit year at the
                    // end.
                    int monVal1 = _monthsVals.IndexOf(val1);
                    int monVal2 = _monthsVals.IndexOf(val2);
                    if (monVal1 == -1 || monVal2 == -1)
                    {
                        const string monthRegex = @"([a-zA-Z]{2,})(?:[-\s])(\d{2}|\d{4})$";
                        if (val1 == null) return -1;
                        var match1 = Regex.Matches(val1, monthRegex);
                        // A null first value sorts first. An unparsable first value sorts before a null or
                        // parsed second value, and two unparsable values use natural order. An unparsable
                        // second value sorts after a parsed first value.
                        if (match1.Count != 1) return val2 == null || Regex.Matches(val2, monthRegex).Count == 1 ? -1 : ShlWapi.StrCmpLogicalW(val1, val2);
                        if (val2 == null) return -1;
                        var match2 = Regex.Matches(val2, monthRegex);
                        if (match2.Count != 1) return 1;
                        // The year decides first, e.g. "Dec 2022" against "Jan 2023" gives -1
                        // although Dec ranks higher; equal years fall back to the month words'
                        // ranks.
                        var year1 = match1[0].Groups[2].Value.ToIntOrZero();
                        var year2 = match2[0].Groups[2].Value.ToIntOrZero();

                        if (year1 > year2) return 1;
                        if (year1 < year2) return -1;
                        monVal1 = _monthsVals.IndexOf(match1[0].Groups[1].Value);
                        monVal2 = _monthsVals.IndexOf(match2[0].Groups[1].Value);
                    }

                    if (monVal1 > monVal2)
                    {
                        return 1;
                    }
                    else if (monVal1 < monVal2)
                    {
                        return -1;
                    }
                    else
                    {
                        return 0;
                    }
                }
                else if (_sorting.SortType == Sorting.SortingType.custom && !_sorting.Values.IsNullOrEmpty())
                {
                    // Custom order applies only when the custom list has values; otherwise the
                    // text falls through to ascending natural order.
                    return CustomCompare(val1, val2);
                }
                else
                {
                    return ShlWapi.StrCmpLogicalW(val1, val2);
                }
            }

            // These types are compared as decimals after ToDecimalOrZero conversion.
            if (_axisType == DataType.Float || _axisType == DataType.Integer || _axisType == DataType.Bool || _axisType == DataType.Date || _axisType == DataType.Time)
            {
                if (_sorting == null || _sorting.SortType == Sorting.SortingType.smallestToLargest)
                {
                    if (val1.ToDecimalOrZero() > val2.ToDecimalOrZero())
                    {
                        return 1;
                    }
                    else if (val1.ToDecimalOrZero() < val2.ToDecimalOrZero())
                    {
                        return -1;
                    }
                    else
                    {
                        return 0;
                    }
                }
                else if (_sorting.SortType == Sorting.SortingType.largestToSmallest)
                {
                    if (val1.ToDecimalOrZero() > val2.ToDecimalOrZero())
                    {
                        return -1;
                    }
                    else if (val1.ToDecimalOrZero() < val2.ToDecimalOrZero())
                    {
                        return 1;
                    }
                    else
                    {
                        return 0;
                    }
                }
                else if (_sorting.SortType == Sorting.SortingType.custom && !_sorting.Values.IsNullOrEmpty())
                {
                    return CustomCompare(val1, val2);
                }
            }

            // Other axis types, and sort types with no branch here for numeric axes, such as
            // dateString or a custom sort without values, compare as equal.
            return 0;
        }

        /// <summary>
        /// Ranks by position in the custom list: with values [B, A], B (0) comes before A (1), and
        /// a value not in the list (-1) comes before all listed ones.
        /// </summary>
        private int CustomCompare(string val1, string val2)
        {
            int val1Index = _sorting.Values.IndexOf(val1);
            int val2Index = _sorting.Values.IndexOf(val2);

            if (val1Index > val2Index)
            {
                return 1;
            }
            else if (val1Index < val2Index)
            {
                return -1;
            }
            else
            {
                return 0;
            }
        }
    }

    public class StringValueSort : SortBase, IComparer<string>
    {
        public StringValueSort(Sorting sorting, DataType axisType) : base(sorting, axisType)
        {
        }
    }

    public class WidgetTableFieldSort : SortBase, IComparer<WidgetTableField>
    {
        public WidgetTableFieldSort(Sorting sorting, DataType axisType) : base(sorting, axisType)
        {
        }

        /// <summary>
        /// A null first field sorts first, even when both are null; otherwise the fields' values
        /// are compared as strings.
        /// </summary>
        public int Compare(WidgetTableField val1, WidgetTableField val2)
        {
            if (val1 == null) return -1;
            if (val2 == null) return 1;
            return base.Compare(val1.Value.ToString(), val2.Value.ToString());
        }
    }

    public class NodeValueSort : SortBase, IComparer<ValueNode>
    {
        public NodeValueSort(Sorting sorting, DataType axisType) : base(sorting, axisType)
        {
        }

        /// <summary>
        /// A null first node sorts first, even when both are null; otherwise the nodes' Value
        /// members are compared.
        /// </summary>
        public int Compare(ValueNode val1, ValueNode val2)
        {
            if (val1 == null) return -1;
            if (val2 == null) return 1;
            return Compare(val1.Value, val2.Value);
        }
    }
}
