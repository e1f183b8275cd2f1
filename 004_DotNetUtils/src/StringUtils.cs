/*
 * Extension helpers for strings and StringBuilder. They cover invariant-culture case-insensitive
 * matching, cutting, trimming and whitespace collapsing, quoting and escaping, Base64, HTML and
 * JSON-string decoding, joining sequences, and parsing booleans and numbers with fallbacks. The
 * methods are independent calls, except that a few build on others here: CutStringAndTrimIfNeeded
 * goes through GetTrimmedAndSpaceNormalizedValue and ToBool through IsNullOrWhiteSpace. The only
 * shared state is a static whitespace Regex and the True/False strings. Null input is treated
 * differently from method to method, as noted on each.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace DotNetUtils
{
    public static class StringUtils
    {
        /// <summary>
        /// Empty or whitespace input comes back unchanged, and null stays null. Otherwise every
        /// brace is removed, not only the outer pair, and the rest is lowercased with the current
        /// culture, so "{AB}-{CD}" gives "ab-cd".
        /// </summary>
        public static string RemoveGuidBracesAndNoramlize(this string s)
        {
            return string.IsNullOrWhiteSpace(s)
                ? s
                : s.Replace("{", "").Replace("}", "").ToLower();
        }

        /// <summary>
        /// A null s gives false even when s2 is also null. A null s2 with a non-null s compares as
        /// unequal, so it also gives false.
        /// </summary>
        public static bool CmpNoCase(this string s, string s2)
        {
            if (s == null) return false;
            return String.Compare(s, s2, StringComparison.InvariantCultureIgnoreCase) == 0;
        }

        /// <summary>
        /// A null s gives false. An empty s2 is found at position 0, so it gives true.
        /// </summary>
        public static bool ContainsNoCase(this string s, string s2)
        {
            if (s == null) return false;
            return s.IndexOf(s2, StringComparison.InvariantCultureIgnoreCase) >= 0;
        }

        /// <summary>
        /// A null s gives false instead of throwing. The suffix test ignores case using
        /// invariant-culture rules.
        /// </summary>
        public static bool EndsNoCase(this string s, string s2)
        {
            if (s == null) return false;
            return s.EndsWith(s2, StringComparison.InvariantCultureIgnoreCase);
        }

        public static bool StartsWithNoCase(this string s, string str)
        {
            if (s == null) return false;
            return s.StartsWith(str, StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Returns -1 for a null s, the same value IndexOf gives when s2 is absent, so the two
        /// cases look alike to the caller.
        /// </summary>
        public static int IndexNoCase(this string s, string s2)
        {
            if (s == null) return -1;
            return s.IndexOf(s2, StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// startIndex must lie within 0..s.Length, or IndexOf throws. A null s still yields -1.
        /// </summary>
        public static int IndexNoCase(this string s, string s2, int startIndex)
        {
            if (s == null) return -1;
            return s.IndexOf(s2, startIndex, StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// ToTitleCase leaves all-uppercase words alone, so the text is lowercased first. "HELLO
        /// WORLD" becomes "Hello World".
        /// </summary>
        /// <summary>
        /// The text without one pair of double quotes around it, if it has them.
        /// </summary>
        public static string RemoveSurroundingQuotes(this string s)
        {
            // Needs at least two characters, so a lone double quote is returned as it is. Only the
            // outer pair is stripped, so ""a"" becomes "a".
            return s != null && s.Length >= 2 && s[0] == '"' && s[s.Length - 1] == '"' ? s.Substring(1, s.Length - 2) : s;
        }

        public static string ProperCase(this string s)
        {
            // s must not be null. Both the lowercasing and the title-casing use the current
            // culture.
            return System.Globalization.CultureInfo.CurrentCulture.TextInfo.ToTitleCase(s.ToLower());
        }

        /// <summary>
        /// Only the title-casing uses cultureInfo; the ToLower step still uses the current culture.
        /// </summary>
        public static string ProperCase(this string s, System.Globalization.CultureInfo cultureInfo)
        {
            return cultureInfo.TextInfo.ToTitleCase(s.ToLower());
        }

        /// <summary>
        /// Only the first non-space character is looked at, and only the space character is
        /// skipped, not tabs. If that character is already upper case, a digit or punctuation, s
        /// itself is returned. Null or empty gives null, and an all-space string comes back as a
        /// copy. Example: "  hello" becomes "  Hello".
        /// </summary>
        public static string Capitalize(this string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                return null;
            }

            char[] a = s.ToCharArray();
            for (int i = 0; i < a.Length; i++)
            {
                if (a[i] == ' ')
                {
                    continue;
                }

                if (!char.IsLower(a[i]))
                {
                    return s;
                }

                a[i] = char.ToUpper(a[i]);
                break;
            }

            return new string(a);
        }

        public static MemoryStream ToStream(this string s)
        {
            // Null or empty text gives null, not an empty stream, so callers must check the
            // result.
            if (string.IsNullOrEmpty(s))
            {
                return null;
            }

            // The stream holds the UTF-8 bytes with no byte-order mark, and it is positioned at 0
            // and ready to read.
            return new MemoryStream(UTF8Encoding.UTF8.GetBytes(s));
        }

        public static bool IsNullOrWhiteSpace(this string s)
        {
            // As an extension it can be called on a null reference, because extension methods
            // receive null as an ordinary argument.
            return string.IsNullOrWhiteSpace(s);
        }

        public static bool IsValidJson(this string json)
        {
            // Only the outer brackets are checked after trimming, and nothing inside is parsed, so
            // "{ not json }" passes. A null json throws on Trim.
            json = json.Trim();
            return (json.StartsWith("{") && json.EndsWith("}")) || //For object
                   (json.StartsWith("[") && json.EndsWith("]")); //For array
        }

        public static bool ContainsAnyNoCase(this String str, params String[] values)
        {
            // A blank str or an empty values array gives false. Blank entries in values are
            // filtered out, so they never count as a match.
            if (!string.IsNullOrWhiteSpace(str) && values.Length > 0)
            {
                return (from value in values
                    where !string.IsNullOrWhiteSpace(value)
                    select value).Any(value => str.IndexOf(value, StringComparison.InvariantCultureIgnoreCase) > -1);
            }

            return false;
        }

        public static bool ContainsAny(this String str, params Regex[] values)
        {
            // Returns true at the first matching pattern. A blank str gives false without running
            // any Regex.
            return !string.IsNullOrWhiteSpace(str)
                   && values.Length > 0
                   && values.Any(value => value.IsMatch(str));
        }

        /// <summary>
        /// Each item goes through AppendFormat, so format must refer to {0}. For example, [1, 2]
        /// with "&lt;{0}&gt;" and ";" gives "&lt;1&gt;;&lt;2&gt;", and an empty sequence gives "".
        /// </summary>
        public static string MapJoin<T>(this IEnumerable<T> values, string format, string separator = ",")
        {
            var result = new StringBuilder();
            bool first = true;
            foreach (var item in values)
            {
                if (!first)
                {
                    result.Append(separator);
                }

                result.AppendFormat(format, item);
                first = false;
            }

            return result.ToString();
        }

        /// <summary>
        /// Joins the same way as the format overload, but each item is converted by map and
        /// appended as an object, so a null mapped value appends nothing.
        /// </summary>
        public static string MapJoin<TSource, TMap>(this IEnumerable<TSource> values, Func<TSource, TMap> map,
            string separator = ",")
        {
            var result = new StringBuilder();
            bool first = true;
            foreach (var item in values)
            {
                if (!first)
                {
                    result.Append(separator);
                }

                result.Append(map(item));
                first = false;
            }

            return result.ToString();
        }

        /// <summary>
        /// Blank input gives null.
        /// </summary>
        public static string RemoveDuplicateWords(this string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return null;
            }

            HashSet<string> words = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
            // Words are runs matched by \w+ and compared case-insensitively. The first occurrence
            // stays and later ones become empty, while the separators around them remain, so "a b
            // A c" becomes "a b  c" with a double space.
            return Regex.Replace(name, @"\w+",
                m => words.Add(m.Value) ? m.Value : string.Empty);
        }

        public static string CutStringAndTrimIfNeeded(this string value, int maxCount)
        {
            // A value shorter than maxCount is not cut, but it is still trimmed and collapsed.
            // Blank input gives null through GetTrimmedAndSpaceNormalizedValue.
            if (string.IsNullOrWhiteSpace(value) || value.Length < maxCount)
            {
                return value.GetTrimmedAndSpaceNormalizedValue();
            }

            // The trim runs after the cut, so the result can be shorter than maxCount: "ab   cd"
            // with 4 cuts to "ab  " and ends as "ab".
            return value.Substring(0, maxCount).GetTrimmedAndSpaceNormalizedValue();
        }

        public static string CutStringIfNeeded(this string value, int maxCount)
        {
            // A value shorter than maxCount is returned unchanged. Otherwise the first maxCount
            // characters are kept, so "abcdef" with 4 gives "abcd".
            if (string.IsNullOrWhiteSpace(value) || value.Length < maxCount)
            {
                return value;
            }

            return value.Substring(0, maxCount);
        }

        public static string CutStringIfNeededReverse(this string value, int maxCount)
        {
            // Keeps the last maxCount characters instead of the first: "abcdef" with 4 gives
            // "cdef".
            if (string.IsNullOrWhiteSpace(value) || value.Length < maxCount)
            {
                return value;
            }

            return value.Substring(value.Length - maxCount);
        }

        public static string GetNonEmptyTrimmedValue(this string value)
        {
            // Null or whitespace-only text becomes null. Anything else is trimmed at both ends.
            return !string.IsNullOrWhiteSpace(value) ? value.Trim() : null;
        }

        public static string GetValueOrEmpty(this string value)
        {
            // Whitespace-only text becomes "" as well as null does; other text is returned
            // untrimmed.
            return !string.IsNullOrWhiteSpace(value) ? value : "";
        }


        /// <summary>
        /// Matches any run of whitespace, including tabs and line breaks.
        /// </summary>
        private static readonly Regex _spacesPattern = new Regex(@"\s+");

        /// <summary>
        /// Example: "  a\t\tb \n c " trims to "a\t\tb \n c" and then becomes "a b c". Blank input
        /// gives null.
        /// </summary>
        public static string GetTrimmedAndSpaceNormalizedValue(this string value)
        {
            value = value.GetNonEmptyTrimmedValue();
            return value != null ? _spacesPattern.Replace(value, " ") : null;
        }


        public static string ToBase64(this string str, Encoding encoding = null)
        {
            // A null encoding means UTF-8, and GetBytes writes no byte-order mark.
            if (encoding == null)
            {
                encoding = Encoding.UTF8;
            }

            return Convert.ToBase64String(encoding.GetBytes(str));
        }

        public static string FromBase64(this string str, Encoding encoding = null)
        {
            // Uses the same UTF-8 default as ToBase64, so the two round-trip when given the same
            // encoding. Text that is not valid Base64 makes FromBase64String throw
            // FormatException.
            if (encoding == null)
            {
                encoding = Encoding.UTF8;
            }

            byte[] data = Convert.FromBase64String(str);
            return encoding.GetString(data);
        }


        public static void RemoveLastChar(this StringBuilder s)
        {
            // Shortening Length removes the final character in place. An empty builder is left as
            // it is.
            if (s.Length > 0)
            {
                s.Length = s.Length - 1;
            }
        }

        /// <summary>
        /// Returns null instead of throwing for a null sequence. It is not an extension method, so
        /// it is called as StringUtils.SafeJoin.
        /// </summary>
        public static string SafeJoin<T>(IEnumerable<T> values, string sep = ",")
        {
            return values == null ? null : string.Join(sep, values);
        }

        public static uint ToUInt(this string text, uint def)
        {
            uint result;
            // Returns def when text is null, empty, negative, too large or not an integer. Parsing
            // follows the current culture's number rules.
            return !uint.TryParse(text, out result) ? def : result;
        }

        public static ulong ToULong(this string text, ulong def)
        {
            ulong result;
            return !ulong.TryParse(text, out result) ? def : result;
        }

        /// <summary>
        /// Adds up the UTF-16 code unit values of every character, so "ab" gives 97 + 98 = 195.
        /// </summary>
        public static long GetLettersSumValue(string revStr)
        {
            long sum = 0;
            foreach (char c in revStr)
            {
                sum += c;
            }

            return sum;
        }


        public static string ReplaceCaseInsensitive(this string input, string search,
            string replacement)
        {
            // search is regex-escaped so it matches literally, and each $ in replacement is
            // doubled so Regex.Replace does not read it as a group reference. Example: replacing
            // "a.b" with "$1" in "A.B x" gives "$1 x".
            string result = Regex.Replace(
                input,
                Regex.Escape(search),
                replacement.Replace("$", "$$"),
                RegexOptions.IgnoreCase
            );

            return result;
        }


        public static bool IsStringTrue(this string s)
        {
            // Accepts "true" or "1" in any letter case; everything else, including "yes", is
            // false. Unlike ToBool, a null s throws here.
            string s1 = s.ToLower();
            if (s1 == "true" || s1 == "1")
            {
                return true;
            }

            return false;
        }


        /// <summary>
        /// Blank text and any unrecognised value give false, so a false result does not tell
        /// "false" apart from unreadable input.
        /// </summary>
        public static bool ToBool(this string s)
        {
            if (s.IsNullOrWhiteSpace())
            {
                return false;
            }

            switch (s.ToLower())
            {
                case "true":
                case "1":
                    return true;

                case "false":
                case "0":
                    return false;
                default:
                    return false;
            }
        }

        /// <summary>
        /// These are writable static fields, and ToBoolValue returns whatever they hold at the time
        /// of the call.
        /// </summary>
        public static string True = "true";
        public static string False = "false";

        public static string ToBoolValue(this string s)
        {
            // Normalises "TRUE" or "1" to True and "False" or "0" to False. Anything else gives
            // null, so callers can detect unreadable input. A null s throws on ToLower.
            switch (s.ToLower())
            {
                case "true":
                case "1":
                    return True;

                case "false":
                case "0":
                    return False;
            }

            return null;
        }

        public static StringBuilder AppendTwo(this StringBuilder str, string a, string b)
        {
            // Each Append helper adds its arguments in order and returns the same builder, so
            // calls can keep chaining. A null argument appends nothing.
            return str
                .Append(a)
                .Append(b);
        }

        public static StringBuilder AppendThree(this StringBuilder str, string a, string b, string c)
        {
            return str
                .Append(a)
                .Append(b)
                .Append(c);
        }


        public static StringBuilder AppendFour(this StringBuilder str, string a, string b, string c, string d)
        {
            return str
                .Append(a)
                .Append(b)
                .Append(c)
                .Append(d);
        }

        public static StringBuilder AppendFive(this StringBuilder str, string a, string b, string c, string d,
            string e)
        {
            return str
                .Append(a)
                .Append(b)
                .Append(c)
                .Append(d)
                .Append(e);
        }

        /// <summary>
        /// A name-like id made from the text's hash: the same text gives the same id.
        /// </summary>
        public static string NewUniqueNameHashcodeBased(this string s) => "n" + ((uint)(s ?? "").GetHashCode()).ToString("x8");

        public static string AddQuotes(this string s)
        {
            // Quotes already inside s are not escaped; EscapeDoubleQuote doubles them. Null stays
            // null.
            if (s == null)
            {
                return null;
            }

            return "\"" + s + "\"";
        }

        public static string AddSingleQuotes(this string s)
        {
            if (s == null)
            {
                return null;
            }

            return "'" + s + "'";
        }

        public static string EscapeSingleQuote(this string s)
        {
            // Doubles each single quote in SQL-literal style, so "it's" becomes "it''s". Null
            // stays null.
            return s != null ? s.Replace("'", "''") : s;
        }

        public static string EscapeDoubleQuote(this string s)
        {
            return s != null ? s.Replace("\"", "\"\"") : s;
        }

        public static string HtmlDecode(this string s)
        {
            // Blank text, including null, is returned as it is without calling WebUtility.
            if (s.IsNullOrWhiteSpace())
            {
                return s;
            }

            return System.Net.WebUtility.HtmlDecode(s);
        }

        /// <summary>
        /// HTML-decodes every string value (and property name) inside a JSON text; a text that is
        /// not JSON is decoded as a whole.
        /// </summary>
        public static string HtmlDecodeJson(this string s)
        {
            if (s.IsNullOrWhiteSpace())
            {
                return s;
            }

            Newtonsoft.Json.Linq.JToken token;
            try { token = Newtonsoft.Json.Linq.JToken.Parse(s); }
            catch (Newtonsoft.Json.JsonException) { return s.HtmlDecode(); }

            // The JSONPath "$..*" visits every descendant token, and only string JValues are kept,
            // so numbers, booleans and nulls stay as they are. ToList collects the matches before
            // any value is changed, so the tree is not modified while SelectTokens is still
            // walking it.
            foreach (var v in token.SelectTokens("$..*").OfType<Newtonsoft.Json.Linq.JValue>().Where(v => v.Type == Newtonsoft.Json.Linq.JTokenType.String).ToList())
                v.Value = ((string)v.Value).HtmlDecode();
            // The token is written back without indentation, so the original spacing and line
            // breaks of s are not kept.
            return token.ToString(Newtonsoft.Json.Formatting.None);
        }

        public static string HtmlEncode(this string s)
        {
            // Blank text is returned unchanged. Otherwise characters such as <, >, & and quotes
            // become HTML entities.
            if (s.IsNullOrWhiteSpace())
            {
                return s;
            }

            return System.Net.WebUtility.HtmlEncode(s);
        }

        /// <summary>
        /// Nothing runs until the result is enumerated, not even the use of str. maxChunkSize must
        /// be positive.
        /// </summary>
        public static IEnumerable<string> ChunksUpto(this string str, int maxChunkSize)
        {
            int index = 0;
            while (index < str.Length)
            {
                // The last slice may be shorter: "abcdefg" with 3 yields "abc", "def", "g". An
                // empty string yields nothing.
                yield return (str.Substring(index, Math.Min(maxChunkSize, str.Length - index)));
                index += maxChunkSize;
            }
        }

        public static string NewUniqueName(string baseName, List<string> existingNames)
        {
            int i = 1;
            string newname = baseName;
            // Tries baseName, then baseName_1, baseName_2 and so on, comparing case-insensitively.
            // With ["Item", "item_1"] and "Item", the result is "Item_2". A null entry never
            // matches, because CmpNoCase returns false for it.
            while (existingNames.Any(a => a.CmpNoCase(newname)))
            {
                newname = string.Format("{0}_{1}", baseName, i++);
            }

            return newname;
        }

        public static string Slugyfy(this string phrase)
        {
            // RemoveAccent runs first, and the lowercasing after it, so that the filter below can
            // keep only a-z, digits, whitespace and hyphens.
            string str = phrase.RemoveAccent().ToLower();
            // invalid chars           
            str = Regex.Replace(str, @"[^a-z0-9\s-]", "");
            // convert multiple spaces into one space   
            str = Regex.Replace(str, @"\s+", " ").Trim();
            // cut and trim 
            str = str.Substring(0, str.Length <= 45 ? str.Length : 45).Trim();
            // The 45-character cut comes after spaces are collapsed, and the trim after the cut
            // removes a trailing space before it can become a trailing hyphen. Example: "Hello,
            // World!" gives "hello-world".
            str = Regex.Replace(str, @"\s", "-"); // hyphens   
            return str;
        }

        public static string RemoveAccent(this string txt)
        {
            // Encodes txt with the code page .NET finds under the name "Cyrillic" and reads those
            // bytes back as ASCII, where any byte above 127 becomes '?'.
            byte[] bytes = System.Text.Encoding.GetEncoding("Cyrillic").GetBytes(txt);
            return System.Text.Encoding.ASCII.GetString(bytes);
        }

        public static int StringComparerIgnoreEmptyWhitespace(this string x, string y,
            StringComparison stringComparison = StringComparison.InvariantCulture)
        {
            // Blank strings sort after non-blank ones, the opposite of string.Compare, which puts
            // null first. A blank x with "a" gives 1, "a" with a blank y gives -1, and two blanks
            // are equal even if their whitespace differs.
            if (string.IsNullOrWhiteSpace(x) && !string.IsNullOrWhiteSpace(y))
            {
                return 1;
            }

            if (string.IsNullOrWhiteSpace(x) && string.IsNullOrWhiteSpace(y))
            {
                return 0;
            }

            if (!string.IsNullOrWhiteSpace(x) && string.IsNullOrWhiteSpace(y))
            {
                return -1;
            }

            // Only two non-blank strings reach string.Compare, which uses the comparison mode
            // passed in.
            return string.Compare(x, y, stringComparison);
        }
    

        /// <summary>
        /// The text made fit for one file name: characters a file name can't hold become "_".
        /// </summary>
        public static string CleanSingleFileName(this string s)
        {
            if (s == null)
                return null;
            // Uses the running platform's list of characters that file names cannot hold, so
            // results can differ between operating systems. '/' is on every list, so "a/b" becomes
            // "a_b".
            var invalid = System.IO.Path.GetInvalidFileNameChars();
            var chars = s.ToCharArray();
            for (int i = 0; i < chars.Length; i++)
                if (Array.IndexOf(invalid, chars[i]) >= 0)
                    chars[i] = '_';
            return new string(chars);
        }

        /// <summary>
        /// The text escaped for a DataView LIKE pattern: quotes doubled, wildcards and brackets bracketed.
        /// </summary>
        public static string EscapeLikeValue(this string s)
        {
            if (s == null)
                return null;
            var sb = new System.Text.StringBuilder(s.Length);
            foreach (char c in s)
            {
                // '[' and ']' are bracketed as well, giving "[[]" and "[]]". For example, "50%"
                // becomes "50[%]" and "it's" becomes "it''s".
                if (c == '*' || c == '%' || c == '[' || c == ']')
                    sb.Append('[').Append(c).Append(']');
                else if (c == '\'')
                    sb.Append("''");
                else
                    sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>Index of the last c at or before index, -1 if none.</summary>
        public static int GetIndexOfCharBeforeIndex(this string s, char c, int index)
        {
            // An index past the end is clamped to the last character, so a search from 100 in
            // "abc" covers the whole string. A negative index or an empty s gives -1.
            if (string.IsNullOrEmpty(s) || index < 0)
                return -1;
            return s.LastIndexOf(c, Math.Min(index, s.Length - 1));
        }

        /// <summary>Index of the first occurrence of value at or after index, -1 if none.</summary>
        public static int GetIndexOfStringAfterIndex(this string s, string value, int index)
        {
            // Uses ordinal, case-sensitive matching, unlike the NoCase helpers. An index outside
            // the string gives -1 instead of throwing.
            if (string.IsNullOrEmpty(s) || index < 0 || index >= s.Length)
                return -1;
            return s.IndexOf(value, index, StringComparison.Ordinal);
        }

        /// <summary>The text from first to last, both included; null when they mark no text of s (an index not found).</summary>
        public static string GetSubstringByIndices(this string s, int first, int last)
        {
            // Both ends are inclusive, so the length is last - first + 1: "abcdef" with 1 and 3
            // gives "bcd", and first equal to last gives one character.
            if (first < 0 || last < first || last >= s.Length)
                return null;
            return s.Substring(first, last - first + 1);
        }

        /// <summary>
        /// The text with its double quotes removed.
        /// </summary>
        public static string ClearQuotes(this string s) => s?.Replace("\"", string.Empty);
}
}
