/*
 * Typed readers over the agent request's string parameters, all going through TryGet. Optional and
 * Required treat a blank value as absent. The numeric and bool readers parse with the invariant
 * culture and turn bad text into AgentRequiredParamException with the key and the offending value.
 */
using AddinInterfaces.Interfaces;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace AddinInterfaces.AgentChannels
{
    /// <summary>
    /// Reads the parameters of the agent request the call carries. A missing or malformed
    /// required one throws <see cref="AgentRequiredParamException"/>.
    /// </summary>
    public static class AgentParams
    {
        /// <summary>True when the request holds the key (even blank); value is left as is otherwise.</summary>
        public static bool TryGet(ICallContext context, string key, ref string value)
        {
            var ps = context?.Agent?.Params;
            // A missing call context, a missing agent request or a missing key all count as
            // absent.
            if (ps == null || !ps.TryGetValue(key, out var v))
                return false;
            value = v;
            return true;
        }

        /// <summary>The value converted to T when the request holds the key; a value that does not convert throws.</summary>
        public static bool TryGet<T>(ICallContext context, string key, out T value)
        {
            string raw = null;
            value = default;
            // A value that is present but blank is still converted: for an int, "" throws, and for
            // a string it comes back as "".
            if (!TryGet(context, key, ref raw))
                return false;
            value = Convert<T>(key, raw);
            return true;
        }

        public static T Optional<T>(ICallContext context, string key, T defaultValue = default)
        {
            var raw = Optional(context, key);
            // A whitespace-only value counts as missing here and gives defaultValue.
            return raw == null ? defaultValue : Convert<T>(key, raw);
        }

        private static T Convert<T>(string key, string raw)
        {
            if (raw == null || typeof(T) == typeof(string))
                return (T)(object)raw;
            // Nullable targets convert to their underlying type, so int? from "7" gives 7.
            var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            // For bool, "1" and "0" are accepted on top of what bool conversion takes.
            if (type == typeof(bool) && (raw == "1" || raw == "0"))
                return (T)(object)(raw == "1");
            // Trimming lets " 42 " convert to 42. Format, cast and overflow failures become the
            // parameter exception, and other exceptions pass through.
            try { return (T)System.Convert.ChangeType(raw.Trim(), type, CultureInfo.InvariantCulture); }
            catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException)
            {
                throw new AgentRequiredParamException(key, $"expected a {type.Name}, got '{raw}'");
            }
        }

        public static string Optional(ICallContext context, string key, string defaultValue = null)
        {
            string value = null;
            return TryGet(context, key, ref value) && !string.IsNullOrWhiteSpace(value) ? value : defaultValue;
        }

        public static string Required(ICallContext context, string key)
        {
            return Optional(context, key) ?? throw new AgentRequiredParamException(key);
        }

        public static int OptionalInt(ICallContext context, string key, int defaultValue)
        {
            var raw = Optional(context, key);
            return raw == null ? defaultValue : ToInt(key, raw);
        }

        public static int RequiredInt(ICallContext context, string key)
        {
            // Required runs first, so a missing key throws before any parsing.
            return ToInt(key, Required(context, key));
        }

        public static bool OptionalBool(ICallContext context, string key, bool defaultValue)
        {
            var raw = Optional(context, key);
            if (raw == null)
                return defaultValue;
            // Apart from what bool.TryParse accepts, "1" and "0" are the only accepted forms, so
            // "yes" throws.
            if (bool.TryParse(raw, out var b))
                return b;
            if (raw == "1" || raw == "0")
                return raw == "1";
            throw new AgentRequiredParamException(key, $"expected true or false, got '{raw}'");
        }

        /// <summary>Ids given as a JSON array or a comma-separated list.</summary>
        public static List<int> IdList(ICallContext context, string key, bool required)
        {
            var raw = required ? Required(context, key) : Optional(context, key);
            if (raw == null)
                return new List<int>();
            // Example: [1, "2",3] loses its brackets, splits on commas into 1, "2" and 3, drops
            // the quotes and parses to 1, 2, 3; empty pieces, as in "1,,2", are skipped.
            var ids = raw.Trim().TrimStart('[').TrimEnd(']')
                .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => s.Trim().Trim('"'))
                .Where(s => s.Length > 0)
                .Select(s => ToInt(key, s))
                .ToList();
            // A required "[]" passes Required because it is not blank, but it yields no ids and
            // throws here; an optional one returns an empty list.
            if (required && ids.Count == 0)
                throw new AgentRequiredParamException(key, "at least one id is required");
            return ids;
        }

        private static int ToInt(string key, string raw)
        {
            // Integer style allows surrounding spaces and a sign, so " -5" gives -5; a value
            // outside the int range fails and throws.
            if (int.TryParse(raw.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var i))
                return i;
            throw new AgentRequiredParamException(key, $"expected an integer, got '{raw}'");
        }
    }
}
