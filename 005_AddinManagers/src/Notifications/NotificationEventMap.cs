using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AddinManagers.Notifications
{
    /// <summary>What one notification frame asks the add-in to do.</summary>
    public enum NotificationEventKind
    {
        /// <summary>Something the add-in does not understand. Never guessed at.</summary>
        Unknown,

        /// <summary>An organization's metric values moved.</summary>
        MetricDataUpdated,

        /// <summary>A metric's definition or display formatting moved.</summary>
        MetricDefinitionUpdated,

        /// <summary>A data table's contents were replaced, values and metric ids alike.</summary>
        DataTableChange,

        /// <summary>A template's scan status changed, carrying the answer to the pending wait.</summary>
        TemplateUpdatedStatus,

        /// <summary>A new add-in release was published.</summary>
        ReleasePublished,
    }

    /// <summary>The decoded action for one notification frame.</summary>
    public sealed class NotificationAction
    {
        private static readonly IReadOnlyList<int> NoIds = Array.Empty<int>();

        internal NotificationAction(NotificationEventKind kind, bool isMalformed = false)
        {
            Kind = kind;
            IsMalformed = isMalformed;
        }

        public NotificationEventKind Kind { get; }

        /// <summary>True when the frame named a known event but its payload would not decode.</summary>
        public bool IsMalformed { get; }

        // What each one carries -- only meaningful for its own kind.
        public IReadOnlyList<int> MetricIds { get; internal set; } = NoIds;

        public long? DataVersion { get; internal set; }

        public string UpdatedAt { get; internal set; }

        public int? TemplateId { get; internal set; }

        public string TemplateStatus { get; internal set; }

        public string ReleaseVersion { get; internal set; }
    }

    /// <summary>
    /// Turns one notification frame into the add-in's action. A frame that matches none of the
    /// known events is reported as unknown rather than guessed at.
    /// </summary>
    public static class NotificationEventMap
    {
        public const string MetricDataUpdated = "metric_data_updated";

        public const string MetricDefinitionUpdated = "metric_definition_updated";

        public const string DataTableChange = "data_table_change";

        public const string TemplateUpdatedStatus = "template_updated_status";

        public const string ReleasePublished = "release_published";

        /// <summary>
        /// Reads the envelope and decodes the payload in one pass, reporting failure as an
        /// "unknown" action rather than an exception: a frame the add-in cannot read must never
        /// degrade the listener.
        /// </summary>
        public static NotificationAction Classify(string json)
        {
            // A blank string, invalid JSON and valid JSON that is not an object (an array, a
            // number) all come back null and become a malformed Unknown.
            var body = ReadObject(json);

            if (body == null)
            {
                return new NotificationAction(NotificationEventKind.Unknown, isMalformed: true);
            }

            // Several shapes carry the same event: the wire envelope ({"type": ..., "data": {...}}),
            // a body whose event name arrives in "data.type" or an "action" field, and one with
            // no name at all, which is classified by its shape.
            var type = StringOf(body["type"]);
            var payload = body;

            // data is taken as the payload only when it has an "_id". Otherwise the parsers below
            // read from the outer object.
            if (type != null && body["data"] is JObject data && data["_id"] != null)
            {
                payload = data;
            }
            else if (type == null)
            {
                // The payload stays the outer object here. The name is looked up in data.type
                // first, then in action.
                type = StringOf((body["data"] as JObject)?["type"]) ?? StringOf(body["action"]);
            }

            // A named frame is never reclassified by shape. A name this map does not know gives
            // Unknown, and only the release-shape test below can turn it into a release.
            var kind = type != null ? KindOf(type) : KindFromShape(payload);

            // A release nested under "data" (the published message shape) or the flat fields
            // with the type on the envelope.
            if (kind == NotificationEventKind.Unknown && IsReleaseShape(payload))
            {
                kind = NotificationEventKind.ReleasePublished;
            }

            switch (kind)
            {
                case NotificationEventKind.MetricDataUpdated:
                    return MetricData(payload);
                case NotificationEventKind.MetricDefinitionUpdated:
                    return MetricDefinition(payload);
                case NotificationEventKind.DataTableChange:
                    return TableChange(payload);
                case NotificationEventKind.TemplateUpdatedStatus:
                    return TemplateStatus(payload);
                case NotificationEventKind.ReleasePublished:
                    return Release(payload);
                default:
                    return new NotificationAction(NotificationEventKind.Unknown);
            }
        }

        private static NotificationEventKind KindOf(string type)
        {
            switch (type)
            {
                case MetricDataUpdated:
                    return NotificationEventKind.MetricDataUpdated;
                case MetricDefinitionUpdated:
                    return NotificationEventKind.MetricDefinitionUpdated;
                case DataTableChange:
                    return NotificationEventKind.DataTableChange;
                case TemplateUpdatedStatus:
                    return NotificationEventKind.TemplateUpdatedStatus;
                case ReleasePublished:
                    return NotificationEventKind.ReleasePublished;
                default:
                    return NotificationEventKind.Unknown;
            }
        }

        /// <summary>
        /// Classifies a frame without an event name by the shape of its payload: only metric
        /// payloads carry "metric_ids"/"metric_id".
        /// </summary>
        private static NotificationEventKind KindFromShape(JObject body)
        {
            if (!(body["data"] is JObject data))
            {
                return NotificationEventKind.Unknown;
            }

            // metric_ids is tested before metric_id, so a body carrying both is a data update.
            if (data["metric_ids"] != null)
            {
                return NotificationEventKind.MetricDataUpdated;
            }

            if (data["metric_id"] != null)
            {
                return NotificationEventKind.MetricDefinitionUpdated;
            }

            return NotificationEventKind.Unknown;
        }

        private static bool IsReleaseShape(JObject body)
        {
            // All three must hold: path and version as JSON strings, and updated as a number. A
            // string "updated" fails.
            return StringOf(body["path"]) != null
                && StringOf(body["version"]) != null
                && IsNumber(body["updated"]);
        }

        private static NotificationAction MetricData(JObject body)
        {
            var data = body["data"] as JObject;
            var ids = Ids(data?["metric_ids"] as JArray);
            var dataVersion = LongOf(data?["data_version"]);

            // Both are required. A frame with no usable id or no integer data_version is
            // malformed, so it never reaches the refetch or the version high-water mark.
            if (ids.Count == 0 || dataVersion == null)
            {
                return new NotificationAction(NotificationEventKind.MetricDataUpdated, isMalformed: true);
            }

            return new NotificationAction(NotificationEventKind.MetricDataUpdated, isMalformed: false)
            {
                MetricIds = ids,
                DataVersion = dataVersion,
            };
        }

        private static NotificationAction MetricDefinition(JObject body)
        {
            var data = body["data"] as JObject;

            if (!TryReadId(data?["metric_id"], out var id))
            {
                return new NotificationAction(NotificationEventKind.MetricDefinitionUpdated, isMalformed: true);
            }

            // data is not null here, because TryReadId only succeeded by finding metric_id inside
            // it.
            return new NotificationAction(NotificationEventKind.MetricDefinitionUpdated, isMalformed: false)
            {
                MetricIds = new[] { id },
                UpdatedAt = StringOf(data["updated_at"]),
            };
        }

        private static NotificationAction TableChange(JObject body)
        {
            // Published messages carry the id under template.id, logged ones nest under data.id.
            if (!TemplateIdOf(body, out var templateId))
            {
                return new NotificationAction(NotificationEventKind.DataTableChange, isMalformed: true);
            }

            return new NotificationAction(NotificationEventKind.DataTableChange, isMalformed: false)
            {
                TemplateId = templateId,
            };
        }

        private static NotificationAction TemplateStatus(JObject body)
        {
            // The top-level status wins over data.status.
            var status = StringOf(body["status"]) ?? StringOf((body["data"] as JObject)?["status"]);
            var hasId = TemplateIdOf(body, out var templateId);

            if (!hasId || string.IsNullOrWhiteSpace(status))
            {
                return new NotificationAction(NotificationEventKind.TemplateUpdatedStatus, isMalformed: true);
            }

            return new NotificationAction(NotificationEventKind.TemplateUpdatedStatus, isMalformed: false)
            {
                TemplateId = templateId,
                TemplateStatus = status,
            };
        }

        private static NotificationAction Release(JObject body)
        {
            var version = StringOf(body["version"]) ?? StringOf((body["data"] as JObject)?["version"]);

            if (string.IsNullOrWhiteSpace(version))
            {
                return new NotificationAction(NotificationEventKind.ReleasePublished, isMalformed: true);
            }

            return new NotificationAction(NotificationEventKind.ReleasePublished, isMalformed: false)
            {
                ReleaseVersion = version,
            };
        }

        private static bool TemplateIdOf(JObject body, out int templateId)
        {
            // template.id is tried first; data.id only when that is missing or not a valid id.
            return TryReadId((body["template"] as JObject)?["id"], out templateId)
                || TryReadId((body["data"] as JObject)?["id"], out templateId);
        }

        /// <summary>
        /// Parses the event string into an object, or null when it is not one. Dates stay
        /// strings rather than DateTimes.
        /// </summary>
        private static JObject ReadObject(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return null;
            }

            try
            {
                // With DateParseHandling.None an ISO date stays a String token, which StringOf
                // needs. Otherwise updated_at would read as null.
                using (var reader = new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None })
                {
                    return JToken.ReadFrom(reader) as JObject;
                }
            }
            catch (JsonException)
            {
                return null;
            }
        }

        private static IReadOnlyList<int> Ids(JArray array)
        {
            var ids = new List<int>();

            if (array == null)
            {
                return ids;
            }

            foreach (var token in array)
            {
                // Invalid entries are skipped rather than failing the frame, and duplicates are
                // dropped in first-seen order: [3, "3", 0, "x", 7] gives [3, 7].
                if (TryReadId(token, out var id) && !ids.Contains(id))
                {
                    ids.Add(id);
                }
            }

            return ids;
        }

        /// <summary>
        /// The string itself when the token is a JSON string, null otherwise.
        /// </summary>
        /// <remarks>
        /// Reading the token type first keeps non-string values out instead of converting them.
        /// </remarks>
        private static string StringOf(JToken token)
        {
            // A number 5 gives null, not "5".
            return token?.Type == JTokenType.String ? (string)token : null;
        }

        private static bool IsNumber(JToken token)
        {
            return token?.Type == JTokenType.Integer || token?.Type == JTokenType.Float;
        }

        private static long? LongOf(JToken token)
        {
            // Only a JSON integer that fits a long is read. 5.0, "5" and integers past the long
            // range give null, which marks the metric frame malformed.
            return token?.Type == JTokenType.Integer && token is JValue { Value: long value }
                ? value
                : default(long?);
        }

        /// <summary>
        /// Reads an id that may be a JSON number (30) or a string ("30").
        /// </summary>
        private static bool TryReadId(JToken token, out int id)
        {
            id = 0;

            if (token == null)
            {
                return false;
            }

            var text = token.Type == JTokenType.Integer
                ? token.ToString()
                : token.Type == JTokenType.String
                    ? (string)token
                    : null;

            // NumberStyles.Integer allows surrounding spaces and a sign, so " 30" and "+30" pass.
            // Zero, negatives, 30.0 and values beyond int fail.
            return text != null
                && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out id)
                && id > 0;
        }
    }
}
