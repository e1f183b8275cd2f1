/*
 * Extension methods that compare floating values within a tolerance and turn strings, boxed
 * objects and nullables into numbers or bools. The OrZero and OrDefault forms return a fallback on
 * blank, unparsable or overflowing input. The nullable ToInt, ToLong and ToDecimal forms return
 * null both for bad input and for a parsed zero. The object forms either go through Convert with
 * exceptions swallowed or parse the ToString() text. Parsing uses the current culture unless a
 * provider is passed.
 */
using System.Globalization;
using System;

namespace DotNetUtils {
		/// <summary>
		/// Defines additional methods for handling numbers.
		/// </summary>
		public static class NumberUtils {
				private const float DEFAULT_FLOAT_TOLERANCE = .00001f;
				private const double DEFAULT_DOUBLE_TOLERANCE = .0000001;

				/// <summary>
				/// The comparison is strict, so a difference exactly equal to the tolerance counts
				/// as not equal.
				/// </summary>
				public static bool IsApprox(this double number, double compare, double tolerance = DEFAULT_DOUBLE_TOLERANCE) {
						return Math.Abs(number - compare) < tolerance;
				}

				public static bool IsApprox(this float number, float compare, float tolerance = DEFAULT_FLOAT_TOLERANCE) {
						return Math.Abs(number - compare) < tolerance;
				}

				/// <summary>
				/// Two nulls are equal; a null against a value is not.
				/// </summary>
				public static bool IsApprox(this float? number, float? compare, float tolerance = DEFAULT_FLOAT_TOLERANCE) {
						if (!number.HasValue) {
								return !compare.HasValue;
						}

						if (!compare.HasValue) {
								return false;
						}

						return IsApprox(number.Value, compare.Value, tolerance);
				}

				public static bool IsApproxZero(this float number, float tolerance = DEFAULT_FLOAT_TOLERANCE) {
						return Math.Abs(number) < tolerance;
				}

				public static bool IsApproxZero(this double number, double tolerance = DEFAULT_DOUBLE_TOLERANCE) {
						return Math.Abs(number) < tolerance;
				}

				public static long ToLongOrZero(this string value) {
						// The cast selects the object overload; without it the call would bind to
						// this method and recurse.
						return ToLongOrZero(value as object);
				}

				public static int ToIntOrZero(this int? value) {
						// Round-trips through the object overloads, so any int comes back
						// unchanged.
						return value != null ? ToLongOrZero(value.Value).ToIntOrZero() : 0;
				}

				public static int ToIntOrZero(this object value) {
						if (value == null) {
								return 0;
						}

						try {
								// Math.Round defaults to rounding half to even, so 2.5 becomes 2
								// and 3.5 becomes 4. Out-of-range values, non-numeric text and
								// unconvertible types all reach the catch and give 0.
								return Convert.ToInt32(Math.Round(Convert.ToDouble(value)));
						} catch {
						}

						return 0;
				}

				public static long ToLongOrZero(this object value) {
						if (value == null) {
								return 0;
						}

						try {
								return Convert.ToInt64(Math.Round(Convert.ToDouble(value)));
						} catch {
						}

						return 0;
				}

				public static int ToIntOrDefault(this string value, int def) {
						if (string.IsNullOrWhiteSpace(value)) {
								return def;
						}

						// int.TryParse rejects decimals, so "12.5" gives def rather than 12.
						if (!int.TryParse(value, out var res)) {
								return def;
						}

						return res;
				}

				public static bool ToBoolOrDefault(this bool? val, bool def = false) {
						if (val == null) {
								return def;
						}
						return val.Value;
				}

				public static bool ToBoolOrDefault(this object val, bool def = false) {
						if (val == null) {
								return def;
						}

						try {
								if (val is bool b) {
										return b;
								}
								if (val is string s) {
										// Other types, and any exception thrown by ToBool, give
										// def.
										return s.ToBool();
								}
						} catch {
						}

						return def;
				}

				public static int ToIntOrZero(this string value) {
						return value.ToIntOrDefault(0);
				}

				public static long? ToLong(this string value) {
						if (string.IsNullOrWhiteSpace(value)) {
								return null;
						}

						if (!long.TryParse(value, out var res)) {
								return null;
						}

						// A parsed 0 comes back as null, the same as unparsable text, so callers
						// cannot tell the two apart.
						if (res == 0) {
								return null;
						}

						return res;
				}

				public static string ToLowerString(this bool _bool) {
						return _bool.ToString().ToLower();
				}

				public static int? ToInt(this string value) {
						if (string.IsNullOrWhiteSpace(value)) {
								return null;
						}

						if (!int.TryParse(value, out var res)) {
								return null;
						}

						if (res == 0) {
								return null;
						}

						return res;
				}

				public static int? ToInt(this object value) {
						if (value == null) {
								return null;
						}

						// Parses the ToString() text, so a boxed double 3.0 ("3") gives 3 while
						// 3.5 gives null.
						if (!int.TryParse(value.ToString(), out var res)) {
								return null;
						}

						if (res == 0) {
								return null;
						}

						return res;
				}

				public static long? ToLong(this object value) {
						if (value == null) {
								return null;
						}

						if (!long.TryParse(value.ToString(), out var res)) {
								return null;
						}

						if (res == 0) {
								return null;
						}

						return res;
				}

				public static decimal ToDecimalOrZero(this string value) {
						if (string.IsNullOrWhiteSpace(value)) {
								return 0;
						}

						if (!decimal.TryParse(value, out var res)) {
								return 0;
						}

						return res;
				}

				public static decimal? ToDecimal(this string value) {
						if (string.IsNullOrWhiteSpace(value)) {
								return null;
						}

						if (!decimal.TryParse(value, out var res)) {
								return null;
						}

						if (res == 0) {
								return null;
						}

						return res;
				}

				public static decimal ToDecimalOrDefault(this object value, decimal def) {
						if (value == null) {
								return def;
						}

						if (!decimal.TryParse(value.ToString(), out var res)) {
								return def;
						}

						return res;
				}

				public static decimal ToDecimalOrZero(this object value) {
						if (value == null) {
								return 0;
						}

						if (!decimal.TryParse(value.ToString(), out var res)) {
								return 0;
						}

						return res;
				}

				public static double ToDoubleOrZero(this object value) {
						if (value == null) {
								return 0;
						}

						try {
								return Convert.ToDouble(value);
						} catch {
						}

						return 0;
				}

				// https://copyprogramming.com/howto/c-file-size-format-provider-for-kb-mb-gb-tb
				public static string GetFormattedSize(double len) {
						string[] sizes = new[] { "B", "KB", "MB", "GB", "TB" };
						int order = 0;
						// Divides by 1024 until the value is below 1024 or the unit is TB. For
						// example, 1536 gives "1.5 KB", 5,000,000 gives "4.77 MB", and anything
						// past 1024 TB stays in TB.
						while (len >= 1024 && order < sizes.Length - 1) {
								order++;
								len = len / 1024;
						}

						// Adjust the format string to your preferences. For example "{0:0.#}{1}" would
						// show a single decimal place, and no space.
						return $"{len:0.##} {sizes[order]}";
				}
						public static double Round(double value, int digits) {
						// Uses the default half-to-even rule, so Round(0.125, 2) gives 0.12.
						return Math.Round(value, digits);
				}

				/// <summary>
				/// Like ToInt, but with allowZero a parsed 0 is returned as 0 rather than null.
				/// </summary>
				public static int? ToInt(this string value, bool allowZero) {
						if (!allowZero) {
								return value.ToInt();
						}
						// With allowZero, "0" gives 0; blank or unparsable text still gives null.
						return int.TryParse(value, out var res) ? res : (int?)null;
				}

				/// <summary>
				/// Parses with the given culture; blank or unparsable text gives 0.
				/// </summary>
				public static decimal ToDecimalOrZero(this string value, IFormatProvider culture) {
						if (string.IsNullOrWhiteSpace(value)) {
								return 0;
						}
						// Number allows signs, whitespace, group separators and a decimal point,
						// and AllowExponent adds forms like "1.5e3" (1500). With de-DE, "1.234,5"
						// gives 1234.5.
						return decimal.TryParse(value, NumberStyles.Number | NumberStyles.AllowExponent, culture, out var res) ? res : 0;
				}
}
}
