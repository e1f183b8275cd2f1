using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace DotNetUtils
{
    public static class StringMatchExtensions
    {
        /// <summary>
        /// The two numbers the pattern's groups 1 and 2 capture, or null when it does not match.
        /// </summary>
        public static Tuple<int, int> TwoGroupMatchInt(this string value, string pattern)
        {
            var m = value == null ? null : Regex.Match(value, pattern);
            if (m == null || !m.Success || m.Groups.Count < 3) return null;
            if (!int.TryParse(m.Groups[1].Value, out var a) || !int.TryParse(m.Groups[2].Value, out var b)) return null;
            return Tuple.Create(a, b);
        }

        /// <summary>
        /// The three numbers the pattern's groups 1 to 3 capture, or null when it does not match.
        /// </summary>
        public static Tuple<int, int, int> ThreeGroupMatchInt(this string value, string pattern)
        {
            var m = value == null ? null : Regex.Match(value, pattern);
            if (m == null || !m.Success || m.Groups.Count < 4) return null;
            if (!int.TryParse(m.Groups[1].Value, out var a) || !int.TryParse(m.Groups[2].Value, out var b)
                || !int.TryParse(m.Groups[3].Value, out var c)) return null;
            return Tuple.Create(a, b, c);
        }

        /// <summary>
        /// Groups 1 and 2 as numbers and group 3 as text, or null when the pattern does not match.
        /// </summary>
        public static Tuple<int, int, string> ThreeGroupMatchString(this string value, string pattern)
        {
            var m = value == null ? null : Regex.Match(value, pattern);
            if (m == null || !m.Success || m.Groups.Count < 4) return null;
            if (!int.TryParse(m.Groups[1].Value, out var a) || !int.TryParse(m.Groups[2].Value, out var b)) return null;
            return Tuple.Create(a, b, m.Groups[3].Value);
        }

        /// <summary>
        /// 40 lowercase hex characters (SHA-1 of the UTF-8 bytes), fit for a name.
        /// </summary>
        public static string Hash(this string value)
        {
            using (var sha = SHA1.Create())
            {
                var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(value ?? ""));
                return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>
        /// True for a path on this machine, false for a blank path or a web address (OneDrive,
        /// SharePoint).
        /// </summary>
        public static bool IsLocalFile(this string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return false;
            return !(path.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                     || path.StartsWith("https://", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The date the text holds (invariant culture), or null.
        /// </summary>
        public static DateTime? ToDate(this string value)
        {
            return DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : (DateTime?)null;
        }
    }
}
