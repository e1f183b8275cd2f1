/*
 * Names the tag keys stored on PowerPoint shapes and reads or writes them. Regexes built from the
 * key prefixes pull a value out of a raw tag string, using the first match only. The Tags
 * extensions wrap TryGetValue and TrySetValue, storing flags as bool.ToString() text and the
 * refresh time as a Unix timestamp.
 */
using DotNetUtils;
using Microsoft.Office.Interop.PowerPoint;
using System.Security.Policy;
using System.Text.RegularExpressions;

namespace PowerPointExtensions.Common
{
    public static class ValuesRefreshUtils
    {
        public static string DR_LAST_REFRESH_TIME_TAG = "talvezo_last_refresh";
        public static string DR_LINK_TAG = "talvezo_link";
        public static string DR_FORMAT_TAG = "dr_format:";
        public static string DR_CHART_TAG = "dr_chart:";
        public static string DR_CHART_TAG_NO_COLON = "dr_chart";
        public static string DR_PUBLISH_OBJECT_TAG = "dr_publish_object";
        public static string DR_PUBLISH_AS_PICTURE_TAG = "dr_publish_as_picture";
        public static string DR_MANUAL_SIZE_MANAGE = "dr_manual_size_manage";
        public static string DR_INSIGHT_IMAGE = "dr_insight_image";
        public static string DR_INSIGHT_TEXT_DESCRIPTION = "dr_insight_text_description";
        public static string DR_INSIGHT_TEXT_TITLE = "dr_insight_text_title";

        public static string DR_PARENT_LINK_TAG = "parent_talvezo_link";

        public static string DR_LOGO_TAG = "dr_logo";

        /// <summary>
        /// Captures the first non-whitespace run after "dr_format:", allowing spaces in between;
        /// for "dr_format: 0.00 x" the value is "0.00".
        /// </summary>
        public static string FORMAT_VALUE_REGEX = @"(?:" + DR_FORMAT_TAG + @")(?:\s*)([^\s]+)";

        public static string CHART_VALUE_REGEX = @"(?:" + DR_CHART_TAG + @")(?:\s*)([^\s]+)";

        /// <summary>
        /// Needs digits right after the colon: "dr_publish_object:42" yields "42", while
        /// "dr_publish_object: 42" does not match.
        /// </summary>
        public static string DR_PUBLISH_OBJECT_REGEX = @"(?:" + DR_PUBLISH_OBJECT_TAG + @"\:)(\d+)";

        /// <summary>
        /// Built once when the class initializes, from the tag strings as they are then; later
        /// assignments to the public tag fields do not change these patterns.
        /// </summary>
        public static Regex _formatRegEx = new Regex(FORMAT_VALUE_REGEX, RegexOptions.IgnoreCase);

        public static Regex _chartRegEx = new Regex(CHART_VALUE_REGEX, RegexOptions.IgnoreCase);

        public static Regex _publishObjectRegEx = new Regex(DR_PUBLISH_OBJECT_REGEX, RegexOptions.IgnoreCase);

        /// <summary>
        /// Returns null when there is no match, and IgnoreCase lets "DR_CHART:" match too. For
        /// "dr_chart:a;b c" the result is "a;b", which ObjectMetaData later splits on semicolons. A
        /// null raw makes Regex.IsMatch throw.
        /// </summary>
        public static string GetChartValue(this string raw)
        {
            if (!_chartRegEx.IsMatch(raw))
            {
                return null;
            }
            return _chartRegEx.Matches(raw)[0].Groups[1].Value.Trim();
        }

        public static string GetPublishObjectValue(string raw)
        {
            if (!_publishObjectRegEx.IsMatch(raw))
            {
                return null;
            }
            return _publishObjectRegEx.Matches(raw)[0].Groups[1].Value.Trim();
        }

        public static string GetFormatValue(string raw)
        {
            if (!_formatRegEx.IsMatch(raw))
            {
                return null;
            }
            return _formatRegEx.Matches(raw)[0].Groups[1].Value.Trim();
        }


        public static bool HasManualSizeManage(this Tags tags)
        {
            return tags.TryGetValue(DR_MANUAL_SIZE_MANAGE).ToBoolOrDefault();
        }

        public static bool HasInsightImageTag(this Tags tags)
        {
            return tags.TryGetValue(DR_INSIGHT_IMAGE).ToBoolOrDefault();
        }

        /// <summary>
        /// Flags are written as bool.ToString(), that is "True" or "False", and the Has methods
        /// read them back through ToBoolOrDefault.
        /// </summary>
        public static bool SetInsightImageTag(this Tags tags, bool value)
        {
            return tags.TrySetValue(DR_INSIGHT_IMAGE, value.ToString());
        }

        public static bool HasInsightTextDescriptionTag(this Tags tags)
        {
            return tags.TryGetValue(DR_INSIGHT_TEXT_DESCRIPTION).ToBoolOrDefault();
        }

        public static bool SetInsightTextDescriptionTag(this Tags tags, bool value)
        {
            return tags.TrySetValue(DR_INSIGHT_TEXT_DESCRIPTION, value.ToString());
        }

        public static bool HasInsightTextTitleTag(this Tags tags)
        {
            return tags.TryGetValue(DR_INSIGHT_TEXT_TITLE).ToBoolOrDefault();
        }

        public static bool SetInsightTextTitleTag(this Tags tags, bool value)
        {
            return tags.TrySetValue(DR_INSIGHT_TEXT_TITLE, value.ToString());
        }

        public static bool SetManualSizeManage(this Tags tags, bool value)
        {
            return tags.TrySetValue(DR_MANUAL_SIZE_MANAGE, value.ToString());
        }

        /// <summary>
        /// Returns null when tags is null or the lookup throws, as TryGetValue does.
        /// </summary>
        public static string GetTagLinkValue(this Tags tags)
        {
            return tags.TryGetValue(DR_LINK_TAG);
        }

        public static string GetParentWidgetLink(this Tags tags)
        {
            return tags.TryGetValue(DR_PARENT_LINK_TAG);
        }
        public static bool SetTagLinkValue(this Tags tags, string value)
        {
            return tags.TrySetValue(DR_LINK_TAG, value);
        }

        public static bool SetParentWidgetLink(this Tags tags, string value)
        {
            return tags.TrySetValue(DR_PARENT_LINK_TAG, value);
        }

        public static bool SetTagLastRefreshValueNow(this Tags tags)
        {
            return tags.TrySetValue(DR_LAST_REFRESH_TIME_TAG, System.DateTime.UtcNow.UnixTimestampLong().ToString());
        }

        /// <summary>
        /// A missing or empty tag counts as a picture, because TryGetBoolValue then returns null
        /// and the fallback is true.
        /// </summary>
        public static bool IsPicture(this Tags tags)
        {
            return tags.TryGetBoolValue(DR_PUBLISH_AS_PICTURE_TAG) ?? true;
        }

        public static bool SetIsPicture(this Tags tags, ObjectMetaValueType type)
        {
            // The stored flag is false only for publishObject. A picture type therefore stores
            // true.
            var ispicture = type != ObjectMetaValueType.publishObject;
            return tags.TrySetValue(DR_PUBLISH_AS_PICTURE_TAG, ispicture.ToString());
        }

        public static bool SetIsLogo(this Tags tags)
        {
            return tags.TrySetValue(DR_LOGO_TAG, true.ToString());
        }


        /// <summary>
        /// Unlike IsPicture, an absent or empty logo tag means false.
        /// </summary>
        public static bool IsLogo(this Tags tags)
        {
            return tags.TryGetBoolValue(DR_LOGO_TAG) ?? false;
        }

        /// <summary>
        /// Matches by prefix through StartsWithNoCase, so "dr_chart:7" qualifies but a bare
        /// "dr_chart" does not, because DR_CHART_TAG carries the colon. The publish-object key has
        /// no colon, so any name beginning with "dr_publish_object" qualifies.
        /// </summary>
        public static bool IsDrTag(this string name)
        {
            if (name == null)
                return false;

            return name.StartsWithNoCase(DR_CHART_TAG) || name.StartsWithNoCase(DR_PUBLISH_OBJECT_TAG);
        }
    }
}
