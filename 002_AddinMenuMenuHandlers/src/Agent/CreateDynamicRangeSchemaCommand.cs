using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DotNetUtils;
using AddinAPI;
using AddinInterfaces.AgentChannels;
using AddinInterfaces.AgentChannels.Models;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.DynamicRanges;
using AddinInterfaces.Models.Tables;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AddinMenu.MenuHandlers.Agent
{
    /// <summary>
    /// Agent API command <c>agent.create_dynamic_range_schema</c>: creates a named dynamic range
    /// (a saved slice of a report — which report fields to show, and optionally the values to keep
    /// in each) bound to a report template.
    ///
    /// <para>The request built here is handed to <c>DynamicRangesAPI.Create</c>, and the outcome is
    /// delivered on <c>context.Agent.Result</c>.</para>
    ///
    /// <para>Parameters (all delivered as JSON strings on the Agent channel):</para>
    /// <list type="bullet">
    ///   <item><c>name</c>     — required — the dynamic range's name, 1–64 characters.</item>
    ///   <item><c>templateId</c> — required — the report to bind the dynamic range to, from
    ///         <c>agent.list_templates</c>.</item>
    ///   <item><c>fieldIds</c> — required — a JSON-string array of report field ids, e.g.
    ///         <c>"[\"10\",\"11\"]"</c>. Pass the FieldId from <c>agent.list_templates</c> as-is.</item>
    ///   <item><c>filters</c>  — optional — a JSON-string array of per-field value filters, e.g.
    ///         <c>"[{\"field\":\"Cost Center\",\"values\":[\"Sales\"]}, {\"fieldId\":1519,\"values\":[\"A\",\"B\"],\"isExcluded\":true}]"</c>.
    ///         An empty array creates an unfiltered dynamic range.</item>
    /// </list>
    ///
    /// <para><b>Filters.</b> Each entry is an object with its field as either <c>fieldId</c> — an
    /// id from <c>agent.list_templates</c> — or <c>field</c>, the field's name; exactly one, and
    /// resolved against that same catalog (the name is trimmed and compared case-insensitively, also
    /// against its HtmlDecode'd form; anything ambiguous fails loudly). Plus a required <c>values</c>
    /// array of strings — every value quoted, so codes keep their zeros (<c>"0410"</c>) — and two
    /// optional booleans: <c>isExcluded</c> to keep everything EXCEPT those values, and
    /// <c>overrideGlobalFilter</c>. <b>Date and true/false fields are refused</b>; category fields
    /// are supported.</para>
    ///
    /// <para>Parsing and cross-checking live in the pure <c>ParseFilters</c> and
    /// <c>ResolveFilters</c> functions below.</para>
    ///
    /// <para>Result delivered on <c>context.Agent.Result</c>: success is <c>{id, name, templateId,
    /// fieldCount, fields, filters, replaced, createStatus, error, sources}</c>, failure has
    /// <c>id: 0, fieldCount: 0, fields: []</c> and an <c>error</c>.
    /// <c>createStatus</c> carries the retry contract: <c>created</c> (safe to proceed),
    /// <c>rejected</c> (the server definitively refused — a 4xx — so nothing was created; fix the
    /// request, don't repeat it), <c>unknown</c> (the create may have happened anyway — look before
    /// retrying, or you will create a duplicate that cannot be deleted from here).
    /// <c>filters</c> echoes what was applied: each entry is {field, fieldName, values, isExcluded,
    /// overrideGlobalFilter}. On success <c>sources</c> holds a dynamic_range source for the created
    /// range.</para>
    /// </summary>
    [MenuHandler(Names = new[] { "agent.create_dynamic_range_schema" })]
    public class CreateDynamicRangeSchemaCommand : MenuHandlerBase
    {
        // --- Filter parameter contract. ------------------------------------------------

        /// <summary>Parameter name of the filters array. Used in error messages too.</summary>
        private const string FiltersParam = "filters";

        /// <summary>The expected shape of one entry, for error messages and logs.</summary>
        private const string FiltersExample = "[{\"field\":\"Cost Center\",\"values\":[\"Sales\"]}, {\"fieldId\":1519,\"values\":[\"A\",\"B\"],\"isExcluded\":true}]";

        /// <summary>The valid per-entry keys, and the full set looked for a near-miss against.</summary>
        private static readonly string[] FilterKeys = { "fieldId", "field", "values", "isExcluded", "overrideGlobalFilter" };

        // --- Result contract: the value delivered on context.Agent.Result. -------------

        /// <summary>The dynamic range was created (id, fieldCount and fields are filled).</summary>
        private const string CreateStatusCreated = "created";

        /// <summary>The server definitively refused (4xx) — nothing was created. Fix the request, don't retry it.</summary>
        private const string CreateStatusRejected = "rejected";

        /// <summary>The create outcome isn't known (server error, or no response at all) — it may have
        /// happened anyway, so look (agent.list_dynamic_range_schemas) before retrying.</summary>
        private const string CreateStatusUnknown = "unknown";

        /// <summary>Longest name accepted.</summary>
        private const int MaxNameLength = 64;

        /// <summary>One parsed filters entry, before field refs are resolved. Exactly one of
        /// <see cref="FieldId"/> / <see cref="FieldName"/> is set (the parse guarantees it).</summary>
        internal class FilterSpec
        {
            public int Position { get; set; }
            public int? FieldId { get; set; }
            public string FieldName { get; set; }
            public List<string> Values { get; set; } = new List<string>();
            public bool IsExcluded { get; set; }
            public bool OverrideGlobalFilter { get; set; }
        }

        /// <summary>A filter spec with its field ref filled in, carrying the catalog name for reporting.</summary>
        internal class ResolvedFilter
        {
            public DynamicRangeFilterRef Filter { get; set; }
            public string FieldName { get; set; }
        }

        public override System.Drawing.Bitmap GetBitmap(ICallContext context)
        {
            return null;
        }

        public override string GetLabel(ICallContext context)
        {
            return "agent.create_dynamic_range_schema";
        }

        public override Task Do(ICallContext context)
        {
            // Parameters are parsed before anything awaits, so a malformed name, templateId,
            // fieldIds or filters param throws here and no catalog fetch or create is attempted.
            CreateDynamicRangeSchema request = BuildRequest(context);
            // Filters are only parsed here; resolving them needs the template catalog, which
            // DoAsync fetches.
            List<FilterSpec> filters = ParseFilters(context);
            return DoAsync(context, request, filters);
        }

        /// <summary>Builds the create request from the Agent params. Pure (no network, no Excel) so it
        /// is unit-testable without the add-in process:
        /// <c>name</c> (required) → at most <see cref="MaxNameLength"/> characters;
        /// <c>templateId</c> (required) → a positive template id; <c>fieldIds</c> (required) → a
        /// JSON-string number array, kept in the given order as Field/Index pairs.
        /// Throws <see cref="AgentRequiredParamException"/> on a missing/oversize/malformed param (the
        /// caller surfaces it as a failure).</summary>
        internal static CreateDynamicRangeSchema BuildRequest(ICallContext context)
        {
            string name = AgentParams.Required(context, "name");
            // The limit counts UTF-16 code units, so a name with characters outside the Basic
            // Multilingual Plane can hit 64 with fewer visible characters.
            if (name.Length > MaxNameLength)
            {
                throw new AgentRequiredParamException("name",
                    $"must be {MaxNameLength} characters or fewer, got {name.Length}");
            }

            int templateId = AgentParams.RequiredInt(context, "templateId");
            // RequiredInt accepts zero and negatives, so this check turns them into a param error
            // before any network call.
            if (templateId <= 0)
            {
                throw new AgentRequiredParamException("templateId",
                    $"expected a positive template id, got '{templateId}'");
            }

            // Positions in this list become each field's Index, so ["10","11"] yields Field 10 at
            // Index 0 and Field 11 at Index 1, and the order the caller gave is kept.
            List<int> fieldIds = AgentParams.IdList(context, "fieldIds", true);

            return new CreateDynamicRangeSchema
            {
                TemplateId = templateId,
                Name = name,
                Fields = fieldIds
                    .Select((id, i) => new DynamicRangeFieldRef { Field = id, Index = i })
                    .ToList()
            };
        }

        private async Task DoAsync(ICallContext context, CreateDynamicRangeSchema request, List<FilterSpec> filters)
        {
            // One catalog fetch serves both cross-checks before anything is created: every field id must
            // belong to the report, and every filter must resolve to a selectable field. A field name is
            // rewritten here into the ref the server takes, so the server never sees one.
            TemplateCatalog templates = await Ctrl.API.GetTemplates(context).ConfigureAwait(true);
            if (templates == null)
            {
                // Nothing has been sent to the create endpoint yet, so "rejected" is accurate
                // here: the outcome is known and no range exists.
                Fail(context, request.TemplateId, CreateStatusRejected,
                    "could not fetch the templates catalog to validate the field ids, " +
                    "so nothing was created — retry");
                return;
            }
            // Both checks throw AgentRequiredParamException, so they must run before Create; a
            // throw here means nothing was written on the server.
            ValidateFieldsBelongToTemplate(templates, request);
            // This call also fills request.Filters, so it has to come before Create or the filters
            // would not be sent.
            List<ResolvedFilter> resolvedFilters = ResolveFilters(templates, request, filters);

            (DynamicRangeSchema created, MultiParamResultHttp result) =
                await Ctrl.DynamicRangesAPI.Create(context, request, null).ConfigureAwait(true);

            DynamicRangeSchema schema = created;
            // Success with a null schema or a non-positive id is still treated as a failure,
            // because no usable range id can be reported.
            if (result == null || !result.Success || schema == null || schema.Id <= 0)
            {
                // A failure with no HTTP code reported reaches this line with status null, which
                // IsRejection treats as "unknown" and never as "rejected".
                int? status = result == null || result.Success ? (int?)null : (int)result.HttpCode;
                LogHelper.Error($"CreateDynamicRangeSchemaCommand failed for template " +
                    $"{request.TemplateId} (success={result?.Success}, " +
                    $"status={(status.HasValue ? status.Value.ToString() : "none")}, " +
                    $"id={schema?.Id})");
                Fail(context, request.TemplateId,
                    IsRejection(status) ? CreateStatusRejected : CreateStatusUnknown,
                    CreateFailureMessage(status, request.Filters.Count > 0, result?.Content));
                return;
            }

            // Count includes null or unnamed entries, while fields only lists names, so fieldCount
            // can be larger than fields.Length.
            int count = schema.Fields?.Count ?? 0;
            List<string> fieldNames = schema.Fields?
                .Where(f => f != null && !string.IsNullOrEmpty(f.Name))
                .Select(f => f.Name)
                .ToList() ?? new List<string>();
            LogHelper.Info($"{nameof(CreateDynamicRangeSchemaCommand)} created dynamic range id={schema.Id} " +
                $"on template {request.TemplateId} with {count} field(s) and {request.Filters.Count} filter(s)");
            // The success shape carries the same keys as Fail's shape, so a caller can read
            // createStatus and error without branching on success.
            context.Agent.Result = new
            {
                id = schema.Id,
                name = schema.Name,
                templateId = request.TemplateId,
                fieldCount = count,
                fields = fieldNames,
                filters = resolvedFilters.Select(f => new
                {
                    field = f.Filter.Field,
                    fieldName = f.FieldName,
                    values = f.Filter.Values,
                    isExcluded = f.Filter.IsExcluded,
                    overrideGlobalFilter = f.Filter.OverrideGlobalFilter
                }).ToList(),
                replaced = true,
                createStatus = CreateStatusCreated,
                error = (string)null,
                // One dynamic_range source, so the client can show the created range.
                sources = new[]
                {
                    new AgentCommandSource
                    {
                        // "dynamic_range" is the source type the client reads; renaming it changes
                        // the result contract.
                        Type = "dynamic_range",
                        DynamicRangeId = schema.Id,
                        Label = schema.Name ?? $"Dynamic range {schema.Id}"
                    }
                }
            };
        }

        /// <summary>
        /// Refuses a request whose field ids aren't among the template's selectable fields (IsHidden
        /// not true), checked against the same catalog the model just read, so the error speaks in
        /// that catalog's terms. The server remains the final authority on everything else.
        /// </summary>
        internal static void ValidateFieldsBelongToTemplate(TemplateCatalog templates, CreateDynamicRangeSchema request)
        {
            // A null catalog entry is skipped rather than dereferenced.
            TemplateItem template = templates.FirstOrDefault(t => t != null && t.Id == request.TemplateId);
            if (template == null)
            {
                throw new AgentRequiredParamException("templateId",
                    $"no template with id {request.TemplateId} — resolve template ids with agent.list_templates");
            }
            HashSet<int> offered = new HashSet<int>((template.Fields ?? new List<TemplateFieldItem>())
                .Where(f => f != null && f.IsHidden != true)
                .Select(f => f.Id));
            // Every missing id is collected first, so one error names them all instead of stopping
            // at the first.
            List<int> missing = request.Fields
                .Select(f => f.Field)
                .Where(id => !offered.Contains(id))
                .ToList();
            if (missing.Count > 0)
            {
                throw new AgentRequiredParamException("fieldIds",
                    $"template {request.TemplateId} has no selectable field with id {string.Join(", ", missing)} " +
                    "— resolve field ids with agent.list_templates");
            }
        }

        /// <summary>
        /// True when the create outcome is KNOWN not to have happened — the server refused the request
        /// itself with a 4xx. The model should fix the request. A null or non-4xx status (5xx, or no
        /// status at all) leaves the outcome unknown.
        /// </summary>
        internal static bool IsRejection(int? status) =>
            status.HasValue && status.Value >= 400 && status.Value < 500;

        /// <summary>
        /// Rewrites a create failure into a SHORT, plain-English reason carrying the retry contract.
        /// Deterministic in (status, hasFilters, responseBody).
        /// A 5xx means the server MAY still have created the dynamic range, so the model is told to
        /// look before retrying. A 4xx means the write was definitively refused (nothing was created),
        /// so the model must NOT retry: fix the request.
        /// </summary>
        internal static string CreateFailureMessage(int? status, bool hasFilters = false, string responseBody = null)
        {
            if (IsRejection(status))
            {
                return $"the server rejected the dynamic range definition (HTTP {status.Value}) — " +
                       "nothing was created; fix the request rather than repeating it" +
                       FilterRejectionHint(hasFilters, responseBody);
            }
            // Any non-4xx status, 3xx included, lands here and is reported as a server failure
            // that may have created the range.
            if (status.HasValue)
            {
                return $"the server failed while creating the dynamic range (HTTP {status.Value}), " +
                       "so it MAY have been created — call agent.list_dynamic_range_schemas " +
                       "and look for the name before retrying, or you will create a duplicate " +
                       "that cannot be deleted from here";
            }
            return "the server did not respond, so the dynamic range MAY have been created — " +
                   "call agent.list_dynamic_range_schemas and look for the name before retrying, " +
                   "or you will create a duplicate that cannot be deleted from here";
        }

        /// <summary>
        /// One extra sentence for rejections that may well be the FILTERS' fault. Called only when the
        /// request HAD filters, so a plain schema refusal is never sent down the wrong path.
        /// </summary>
        internal static string FilterRejectionHint(bool hasFilters, string responseBody)
        {
            // A request with no filters gets no hint, so a plain field or name refusal is not
            // blamed on filters.
            if (!hasFilters) return "";

            JObject body;
            try
            {
                // A body that parses as a non-object JSON value (an array or a bare string) counts
                // the same as an unreadable body and gets the generic hint.
                body = string.IsNullOrWhiteSpace(responseBody) ? null : JToken.Parse(responseBody) as JObject;
            }
            catch (JsonException)
            {
                body = null;
            }
            if (body == null)
            {
                return " — with filters, also check every filter value fits its field's type " +
                       "(a number field takes digits only)";
            }

            // If the body parses but has no "filters" key, no hint is added at all, since the
            // refusal is likely about something else.
            if (!body.TryGetValue(FiltersParam, out JToken invalid)) return "";

            // A filters ARRAY names the offending entries by position; JSON null entries are skipped.
            // The entries are named only when every element is an object or null.
            if (invalid is JArray invalidEntries)
            {
                List<string> sentEntries = invalidEntries
                    .Select((entry, i) => new { entry, i })
                    .Where(x => x.entry != null && x.entry.Type != JTokenType.Null && x.entry.HasValues)
                    .Select(x => $"{FiltersParam}[{x.i}]")
                    .ToList();
                if (sentEntries.Count > 0 &&
                    invalidEntries.All(e => e is JObject || e.Type == JTokenType.Null))
                {
                    return " — the server refused " + string.Join(", ", sentEntries) +
                           ": check those values fit their field's type " +
                           "(a number field takes digits only)";
                }
            }
            return " — with filters, also check every filter value fits its field's type " +
                   "(a number field takes digits only)";
        }

        private static void Fail(ICallContext context, int templateId, string createStatus, string error)
        {
            context.Agent.Result = new
            {
                id = 0,
                name = (string)null,
                templateId = templateId,
                fieldCount = 0,
                fields = new List<string>(),
                filters = new object[0],
                replaced = false,
                createStatus = createStatus,
                error = error,
                sources = new object[0]
            };
        }

        // --- Filter parsing and resolution (pure; unit-tested directly). ---------------

        /// <summary>
        /// Parses the filters param into specs. Absent param → none (unfiltered range); present but
        /// blank → refused. Throws <see cref="AgentRequiredParamException"/> with a precise message on
        /// malformed JSON, a repeated key, a non-array, a non-object entry, an unknown key (listing the
        /// allowed ones and any close match), a wrong-typed value, or both/neither of fieldId and field.
        /// </summary>
        internal static List<FilterSpec> ParseFilters(ICallContext context)
        {
            var filters = new List<FilterSpec>();
            string raw = null;
            // TryGet returning false covers both a missing key and, as the next check shows, a
            // present but blank value.
            if (!AgentParams.TryGet(context, FiltersParam, ref raw))
            {
                // A key that is present but blank is refused rather than read as "no filters".
                if (context?.Agent?.Params != null && context.Agent.Params.ContainsKey(FiltersParam))
                {
                    throw new AgentRequiredParamException(FiltersParam,
                        "is blank — omit it for an unfiltered range, or pass the filters as a JSON-string array");
                }
                return filters; // absent → unfiltered range
            }

            JArray array;
            try
            {
                JToken parsed = ParseStrictJson(raw);
                // Valid JSON that is not an array (an object or a bare string) leaves array null,
                // which gets its own message below.
                array = parsed as JArray;
            }
            catch (JsonException)
            {
                throw new AgentRequiredParamException(FiltersParam,
                    "is not valid JSON, or repeats a key inside one filter — expected a JSON-string array, e.g. " + FiltersExample);
            }

            if (array == null)
            {
                throw new AgentRequiredParamException(FiltersParam,
                    "expected a JSON array, e.g. " + FiltersExample);
            }

            for (int position = 0; position < array.Count; position++)
            {
                // A JSON null element is not a JObject, so null entries are refused here even
                // though the server-response hint skips them.
                if (!(array[position] is JObject entry))
                {
                    throw new AgentRequiredParamException(FiltersParam,
                        $"filters[{position}] must be an object, e.g. {FiltersExample}");
                }
                filters.Add(ParseFilterEntry(entry, position));
            }
            return filters;
        }

        /// <summary>
        /// Parses the JSON with dates left as strings, a repeated key inside one object refused, and
        /// anything but comments after the root value refused.
        /// </summary>
        private static JToken ParseStrictJson(string raw)
        {
            using (JsonTextReader reader = new JsonTextReader(new StringReader(raw)))
            {
                // Without this, a date-like string in values would be read as a DateTime token and
                // then refused as a non-string value.
                reader.DateParseHandling = DateParseHandling.None;
                JToken token = JToken.ReadFrom(reader, new JsonLoadSettings
                {
                    DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error
                });
                // Anything after the root value is a caller error, not JSON we read past.
                while (reader.Read())
                {
                    if (reader.TokenType != JsonToken.Comment)
                    {
                        throw new JsonReaderException("additional content after the JSON value");
                    }
                }
                return token;
            }
        }

        private static FilterSpec ParseFilterEntry(JObject entry, int position)
        {
            string at = $"{FiltersParam}[{position}]";

            // Unknown keys are an error, not an ignore: a silently dropped key would drop filtering
            // and still report "created".
            List<string> unknown = entry.Properties().Select(p => p.Name)
                .Where(n => !FilterKeys.Contains(n)).ToList();
            if (unknown.Count > 0)
            {
                List<string> near = unknown
                    .Select(k => FilterKeys.FirstOrDefault(allowed => NormalizeKey(allowed) == NormalizeKey(k)))
                    .Where(allowed => allowed != null)
                    .Distinct().ToList();
                string hint = near.Count > 0 ? " (spell it " + string.Join(", ", near) + ")" : "";
                throw new AgentRequiredParamException(FiltersParam,
                    $"{at} has {unknown.Count} unknown key(s){hint} — allowed keys are {string.Join(", ", FilterKeys)}");
            }

            var spec = new FilterSpec { Position = position };

            JToken fieldIdToken = entry["fieldId"];
            JToken fieldToken = entry["field"];
            // JSON null counts as the key being absent; exactly one of fieldId and field must carry a value.
            bool fieldIdGiven = IsPresent(fieldIdToken);
            bool fieldGiven = IsPresent(fieldToken);
            if (fieldIdGiven && fieldGiven)
            {
                throw new AgentRequiredParamException(FiltersParam, $"{at} has both fieldId and field — pass one");
            }
            if (fieldIdGiven)
            {
                // When fieldId is given, field is absent or null, so the two can never conflict
                // past this point.
                spec.FieldId = ParsePositiveId(fieldIdToken, $"{at}.fieldId");
            }
            else if (fieldGiven)
            {
                // An integer in "field" is taken as an id; a digit string such as "1519" stays a
                // name and is matched against catalog names.
                if (fieldToken.Type == JTokenType.Integer)
                {
                    spec.FieldId = ParsePositiveId(fieldToken, $"{at}.field"); // a field named by id
                }
                else if (fieldToken.Type == JTokenType.String && !string.IsNullOrWhiteSpace((string)fieldToken))
                {
                    // Trimmed here because FindByName compares against trimmed catalog names.
                    spec.FieldName = ((string)fieldToken).Trim(); // resolved against the catalog later
                }
                else
                {
                    throw new AgentRequiredParamException(FiltersParam, $"{at}.field must be a field name or id");
                }
            }
            else
            {
                throw new AgentRequiredParamException(FiltersParam,
                    $"{at} needs the field to filter on — fieldId (from agent.list_templates) or field (its name)");
            }

            // A missing "values" key gives a null token, which fails the JArray check with the
            // same message as a wrong type.
            spec.Values = ParseFilterValues(entry["values"], at);
            spec.IsExcluded = ParseFilterBool(entry["isExcluded"], $"{at}.isExcluded");
            spec.OverrideGlobalFilter = ParseFilterBool(entry["overrideGlobalFilter"], $"{at}.overrideGlobalFilter");
            return spec;
        }

        /// <summary>True when a filters-entry value carries an actual answer — absent and JSON null
        /// are both "not given".</summary>
        private static bool IsPresent(JToken token) =>
            token != null && token.Type != JTokenType.Null;

        /// <summary>Lowercases and drops separators, so the unknown-key hint matches
        /// <c>filter_out_values</c>, <c>fieldID</c>, and <c>Field_Id</c>.</summary>
        private static string NormalizeKey(string key) =>
            new string((key ?? "").Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();

        /// <summary>Accepts a positive JSON integer, or a digit string (the wire is all strings, and a
        /// model that quotes its ids is the common case).</summary>
        private static int ParsePositiveId(JToken token, string at)
        {
            // Json.NET stores integers within long range as long; a value past long range is a
            // BigInteger and is refused with the other out-of-range ids.
            if (token.Type == JTokenType.Integer && token is JValue jv
                && jv.Value is long big && big > 0 && big <= int.MaxValue)
                return (int)big;
            // int.TryParse accepts a leading sign and surrounding whitespace, so " +12 " is read
            // as 12.
            if (token.Type == JTokenType.String && int.TryParse(((string)token).Trim(), out int parsed) && parsed > 0)
                return parsed;
            throw new AgentRequiredParamException(FiltersParam, $"{at} must be a positive field id");
        }

        /// <summary>The values to KEEP (or EXCLUDE, with isExcluded) in the field — a non-empty array
        /// of non-blank strings. Non-string elements are an error (a bare number would lose its
        /// leading zero silently and match nothing in the report).</summary>
        private static List<string> ParseFilterValues(JToken token, string at)
        {
            if (!(token is JArray arr))
            {
                throw new AgentRequiredParamException(FiltersParam,
                    $"{at}.values must be a JSON array of the values to keep, e.g. [\"Sales\"]");
            }
            var values = new List<string>();
            foreach (JToken element in arr)
            {
                if (element.Type != JTokenType.String)
                {
                    throw new AgentRequiredParamException(FiltersParam,
                        $"{at}.values must contain only strings — quote every value, numbers and codes too (\"0410\"), got {element.Type}");
                }
                string v = (string)element;
                // Blank strings and exact duplicates are dropped silently; ["A","A"," "] becomes
                // ["A"]. Duplicates are compared case-sensitively, so "a" and "A" are both kept.
                if (!string.IsNullOrWhiteSpace(v) && !values.Contains(v)) values.Add(v);
            }
            // Checked after dropping, so an array holding only blanks is refused the same way as
            // an empty one.
            if (values.Count == 0)
            {
                throw new AgentRequiredParamException(FiltersParam,
                    $"{at}.values must contain at least one non-blank value");
            }
            return values;
        }

        private static bool ParseFilterBool(JToken token, string at)
        {
            // An absent or null flag means false, which keeps the listed values rather than
            // excluding them.
            if (!IsPresent(token)) return false;
            if (token.Type == JTokenType.Boolean) return (bool)token;
            // bool.TryParse is case-insensitive and trims whitespace, so "True" and " false " are
            // accepted.
            if (token.Type == JTokenType.String && bool.TryParse((string)token, out bool parsed)) return parsed;
            throw new AgentRequiredParamException(FiltersParam, $"{at} must be true or false");
        }

        /// <summary>
        /// Refuses date and true/false fields, a field filtered twice, and — via
        /// <see cref="FindByName"/>/<see cref="FindById"/> — refs that resolve to no single selectable
        /// (not hidden) field of the request's template, then fills the request's
        /// <see cref="CreateDynamicRangeSchema.Filters"/> with the wire refs.
        /// </summary>
        internal static List<ResolvedFilter> ResolveFilters(
            TemplateCatalog templates, CreateDynamicRangeSchema request, List<FilterSpec> specs)
        {
            var resolved = new List<ResolvedFilter>();
            // This is reset before the empty check, so a request with no filters always leaves
            // with an empty list, never null.
            request.Filters = new List<DynamicRangeFilterRef>();
            if (specs == null || specs.Count == 0) return resolved;

            List<TemplateFieldItem> offered = (templates
                    .First(t => t != null && t.Id == request.TemplateId)
                    .Fields ?? new List<TemplateFieldItem>())
                .Where(f => f != null && f.IsHidden != true)
                .ToList();

            var seenFields = new Dictionary<int, int>(); // field id → position that used it
            foreach (FilterSpec spec in specs)
            {
                string at = $"{FiltersParam}[{spec.Position}]";
                TemplateFieldItem field = spec.FieldId.HasValue
                    ? FindById(offered, spec.FieldId.Value, request.TemplateId, at)
                    : FindByName(offered, spec.FieldName, request.TemplateId, at);

                // Field.Type is matched by substring, so any type name containing "date" is
                // refused, in any case; a null type passes through as a category field.
                if (field.Type != null && field.Type.IndexOf("date", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    throw new AgentRequiredParamException(FiltersParam,
                        $"{at} is on field {field.Id}, a date field — date filters are not supported here yet; " +
                        "filter dynamic ranges on category fields, and use a global filter for dates");
                }
                if (field.Type != null && field.Type.IndexOf("bool", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    throw new AgentRequiredParamException(FiltersParam,
                        $"{at} is on field {field.Id}, a true/false field — filtering one is not supported here yet " +
                        "(the server would store \"false\" as true); filter on a category field instead");
                }
                // Duplicates are detected by resolved id, so one filter by name and one by id on
                // the same field still collide.
                if (seenFields.TryGetValue(field.Id, out int earlier))
                {
                    throw new AgentRequiredParamException(FiltersParam,
                        $"filters[{earlier}] and {at} both filter field {field.Id} — merge their values into one filter");
                }
                seenFields[field.Id] = spec.Position;

                var filter = new DynamicRangeFilterRef
                {
                    Field = field.Id,
                    Values = spec.Values,
                    IsExcluded = spec.IsExcluded,
                    OverrideGlobalFilter = spec.OverrideGlobalFilter
                };
                // Filters are appended in input order, so server positions line up with filters[i]
                // in the caller's request, which FilterRejectionHint relies on.
                request.Filters.Add(filter);
                resolved.Add(new ResolvedFilter { Filter = filter, FieldName = field.Name });
            }
            return resolved;
        }

        private static TemplateFieldItem FindById(List<TemplateFieldItem> offered, int id, int templateId, string at)
        {
            // Only selectable fields are searched, so a hidden field's id gets the same "no
            // selectable field" error as a missing one.
            TemplateFieldItem hit = offered.FirstOrDefault(f => f.Id == id);
            if (hit == null)
            {
                throw new AgentRequiredParamException(FiltersParam,
                    $"{at}: template {templateId} has no selectable field with id {id} — resolve field ids with agent.list_templates");
            }
            return hit;
        }

        private static TemplateFieldItem FindByName(List<TemplateFieldItem> offered, string name, int templateId, string at)
        {
            // Matched case-insensitively on the trimmed name, or on its HtmlDecode'd form for a name the
            // catalog returns encoded; no match, or more than one, is refused rather than guessed.
            List<TemplateFieldItem> matches = offered
                .Where(f => f.Name != null &&
                    (string.Equals(f.Name.Trim(), name, StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(f.Name.HtmlDecode()?.Trim(), name, StringComparison.OrdinalIgnoreCase))).ToList();
            if (matches.Count == 0)
            {
                throw new AgentRequiredParamException(FiltersParam,
                    $"{at}: template {templateId} has no selectable field with that name — " +
                    "check the spelling against agent.list_templates (with templateId), or pass fieldId instead");
            }
            // Two fields whose names differ only in case or encoding both match, and the caller is
            // sent to fieldId instead.
            if (matches.Count > 1)
            {
                throw new AgentRequiredParamException(FiltersParam,
                    $"{at}: the name matches {matches.Count} fields on template {templateId} " +
                    $"(ids {string.Join(", ", matches.Select(f => f.Id))}) — pass fieldId instead");
            }
            return matches[0];
        }
    }
}
