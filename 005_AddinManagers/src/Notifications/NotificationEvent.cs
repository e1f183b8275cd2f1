using System;
using System.Globalization;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AddinManagers.Notifications
{
    /// <summary>
    /// What came off one Groundcover data-notification event: its id, its organisation and
    /// the raw document.
    /// </summary>
    public sealed class NotificationEvent
    {
        /// <summary>
        /// Groundcover's placeholder id for a notification that was not persisted.
        /// </summary>
        public const string UnsavedEventId = "No db save";

        public const int GlobalOrganizationId = 0;

        public NotificationEvent(string id, int organizationId, string json = null)
        {
            Id = id;
            OrganizationId = organizationId;
            Json = json;
        }

        /// <summary>Raw <c>_id</c> string.</summary>
        public string Id { get; }
        /// <summary>Parsed organization id. 0 marks a global broadcast.</summary>
        public int OrganizationId { get; }
        /// <summary>
        /// Compares against the literal 0 rather than GlobalOrganizationId; both are 0.
        /// </summary>
        public bool IsGlobal => OrganizationId == 0;
        /// <summary>
        /// The whole notification document as the host sent it.
        /// </summary>
        public string Json { get; }

        /// <summary>
        /// False when <see cref="Id"/> is <see cref="UnsavedEventId"/>.
        /// </summary>
        public bool HasUsableId =>
            !string.Equals(Id, UnsavedEventId, StringComparison.Ordinal);

        /// <summary>
        /// True when <see cref="Parse"/> returns <see cref="NotificationParseResult.Ok"/>.
        /// </summary>
        public static bool TryParse(string json, out NotificationEvent notification)
        {
            return Parse(json, out notification) == NotificationParseResult.Ok;
        }

        /// <summary>
        /// Reads the top-level <c>_id</c> and <c>organization_id</c> off the document, falling
        /// back to those inside a <c>data</c> object when neither is present at the top level.
        ///
        /// <para>Distinguishes a document that is not complete yet
        /// (<see cref="NotificationParseResult.Incomplete"/>) from one that cannot be attributed
        /// (<see cref="NotificationParseResult.Invalid"/>).</para>
        /// </summary>
        public static NotificationParseResult Parse(string json, out NotificationEvent notification)
        {
            notification = null;
            JToken idToken = null;
            JToken organizationToken = null;
            JObject richerData = null;

            try
            {
                // Reads as a stream so it can stop once both ids are found; date handling is off
                // so values keep their raw text.
                using (var jsonReader = new JsonTextReader(new StringReader(json ?? string.Empty)) { DateParseHandling = DateParseHandling.None })
                {
                    if (!jsonReader.Read())
                    {
                        // Empty or null text has no token yet and counts as still arriving.
                        return NotificationParseResult.Incomplete;
                    }
                    if (jsonReader.TokenType != JsonToken.StartObject)
                    {
                        JToken.ReadFrom(jsonReader);
                        // A non-object value followed by more tokens is incomplete; a single
                        // complete one can't be attributed.
                        return jsonReader.Read() ? NotificationParseResult.Incomplete : NotificationParseResult.Invalid;
                    }

                    // The loop ends on a non-property token, normally the closing brace of the
                    // top-level object.
                    while (jsonReader.Read() && jsonReader.TokenType == JsonToken.PropertyName)
                    {
                        var name = (string)jsonReader.Value;
                        if (!jsonReader.Read())
                        {
                            return NotificationParseResult.Incomplete;
                        }
                        if (name == "_id")
                        {
                            idToken = JToken.ReadFrom(jsonReader);
                        }
                        else if (name == "organization_id")
                        {
                            organizationToken = JToken.ReadFrom(jsonReader);
                        }
                        else if (name == "data" && jsonReader.TokenType == JsonToken.StartObject)
                        {
                            // A nested data object is kept only as a fallback and only if it has
                            // its own _id.
                            var data = (JObject)JToken.ReadFrom(jsonReader);
                            if (data["_id"] != null)
                            {
                                richerData = data;
                            }
                        }
                        else
                        {
                            jsonReader.Skip();
                        }
                        // Stops as soon as both top-level fields are read, leaving the rest of the
                        // document unchecked.
                        if (idToken != null && organizationToken != null)
                        {
                            return Validate(idToken, organizationToken, json, out notification);
                        }
                    }
                    // Reaching here at any other point than the closing brace at depth 0 means the
                    // text was cut short.
                    if (jsonReader.TokenType != JsonToken.EndObject || jsonReader.Depth != 0)
                    {
                        return NotificationParseResult.Incomplete;
                    }
                    jsonReader.Read();
                }
            }
            catch (JsonException)
            {
                // A document that does not read through is treated as incomplete.
                return NotificationParseResult.Incomplete;
            }

            // Any top-level id or organization wins, even a partial pair; the data fallback
            // applies only when neither is at the top level.
            if (idToken != null || organizationToken != null || richerData == null)
            {
                return Validate(idToken, organizationToken, json, out notification);
            }
            return Validate(richerData["_id"], richerData["organization_id"], json, out notification);
        }

        /// <summary>
        /// True when the text holds exactly one complete JSON value.
        /// </summary>
        public static bool IsWholeDocument(string json)
        {
            try
            {
                using (var jsonReader = new JsonTextReader(new StringReader(json ?? string.Empty))
                    { DateParseHandling = DateParseHandling.None })
                {
                    if (!jsonReader.Read())
                    {
                        return false;
                    }
                    JToken.ReadFrom(jsonReader);
                    // A second value after the first, e.g. two objects back to back, makes this
                    // false.
                    return !jsonReader.Read();
                }
            }
            catch (JsonException)
            {
                return false;
            }
        }

        private static NotificationParseResult Validate(JToken id, JToken organization, string json, out NotificationEvent notification)
        {
            notification = null;
            // The id must be a non-blank JSON string; a numeric _id is rejected.
            if (id == null || id.Type != JTokenType.String || string.IsNullOrWhiteSpace((string)id))
            {
                return NotificationParseResult.Invalid;
            }

            // A missing organization gives 0, a global broadcast; a present but bad value is
            // rejected.
            int organizationId = 0;
            if (organization != null && !TryReadOrganizationId(organization, out organizationId))
            {
                return NotificationParseResult.Invalid;
            }

            notification = new NotificationEvent((string)id, organizationId, json);
            return NotificationParseResult.Ok;
        }

        /// <summary>
        /// Accepts <c>organization_id</c> either as a bare integer or as a quoted one; only a
        /// positive value that fits an int is accepted.
        ///
        /// <para>Invariant culture only, with <c>NumberStyles.None</c>, so that no other digit
        /// forms are read as an organization number.</para>
        /// </summary>
        private static bool TryReadOrganizationId(JToken token, out int organizationId)
        {
            organizationId = 0;
            if (token.Type == JTokenType.Integer)
            {
                // Zero, negative and values above int.MaxValue are rejected; an integer too large
                // for a long is not a long value and fails too.
                if (!(token as JValue is JValue value && value.Value is long number &&
                    number > 0 && number <= int.MaxValue))
                {
                    return false;
                }
                organizationId = (int)number;
                return true;
            }
            // NumberStyles.None rejects signs, spaces and separators, so "42" parses but " 42" and
            // "+42" do not.
            return token.Type == JTokenType.String &&
                int.TryParse((string)token, NumberStyles.None, CultureInfo.InvariantCulture, out organizationId) &&
                organizationId > 0;
        }
    }
}
