using System;
using System.Globalization;
using AddinInterfaces.Models;
using ExcelDna.Integration;

namespace TelteBex
{
    /// <summary>
    /// Value checks and date parsing shared by the worksheet functions.
    /// </summary>
    public static class DrFunctionsHelper
    {
        /// <summary>
        /// The date a DR.MONTH/DR.QUARTER/DR.YEAR argument names: an Excel date serial, or a text
        /// DR.DATE reads (with the given format, or the known date, month-year and quarter texts).
        /// Null when it names none.
        /// </summary>
        public static DateTime? GetDateValues(string value, string format)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var serial))
            {
                try
                {
                    return DateTime.FromOADate(serial);
                }
                catch (ArgumentException)
                {
                    return null;
                }
            }

            var oaDate = NewCustomFunctions.DrDateConvertFunction(value, null, format);
            return oaDate == 0 ? (DateTime?)null : DateTime.FromOADate(oaDate);
        }

        /// <summary>An Excel error other than #N/A (which marks a value not fetched yet).</summary>
        public static bool IsServerError(object value) =>
            value is ExcelError error && error != ExcelError.ExcelErrorNA;

        public static bool IsMissing(object value) => NewFunctionHelpers.IsMissing(value);
    }
}
