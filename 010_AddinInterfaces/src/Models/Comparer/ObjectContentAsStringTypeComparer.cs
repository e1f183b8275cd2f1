/*
 * Decides equality of two values by their text. Both null or both blank are equal; otherwise each
 * is normalized and the results are compared ignoring case. Normalize tries a number first, then a
 * date, and only then falls back to decoded lower-case text. GetHashCode hashes that same
 * normalized form.
 */
using System;
using System.Collections.Generic;
using DotNetUtils;

namespace AddinInterfaces.Models.Comparer
{
/// <summary>
/// This comparer, uses the object values as string in order to group by
/// </summary>
    public class ObjectContentAsStringTypeComparer : IEqualityComparer<object>
    {
        public bool Equals(object one, object two)
        {
            if (one == null && two ==null)
            {
                return true;
            }

            var oneStr = (one?.ToString()??"");
            var twoStr = (two?.ToString()??"");
            if (oneStr.IsNullOrWhiteSpace() &&
                twoStr.IsNullOrWhiteSpace())
            {
                return true;
            }

            one = Normalize(oneStr);
            two = Normalize(twoStr);


            if (one.ToString().CmpNoCase(two.ToString()))
            {
                return true;
            }
            else
            {
                return two ==one;
            }
        }

        protected string Normalize(string s)
        {
            // Text that ToDecimal reads as a number is rounded away from zero to four places, so
            // '1.00005' and '1.0001' both normalize to '1.0001' and compare equal.
            var d = s?.ToDecimal();
            if (d.HasValue)
            {
                return Decimal.Round(d.Value, _maxPercision, MidpointRounding.AwayFromZero)
                    .ToString("F" + _maxPercision);
            }

            var dt = s?.ToDate();
            if (dt.HasValue)
            {
                return dt.ToString();
            }


            // Any other text is HTML-decoded and lower-cased, so 'A&amp;B' and 'a&b' match.
            return (s?.HtmlDecode().ToLower()) ?? string.Empty;
        }

        private int _maxPercision = 4;

        public int GetHashCode(object item)
        {
            return Normalize(item.ToString()).GetHashCode();
        }
    }
}
