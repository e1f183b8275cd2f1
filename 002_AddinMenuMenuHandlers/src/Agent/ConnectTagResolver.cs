using System.Linq;
using System.Text.RegularExpressions;
using AddinInterfaces.AgentChannels;
using DotNetUtils;
using SyncInterfaces.Models;

namespace AddinMenu.MenuHandlers.Agent
{
    /// <summary>
    /// Connect's tag half: resolves the caller's tags (name or id) against the
    /// workbook's loaded filebox tag configurations and validates date values and
    /// forecast cycle labels. Static, no Excel, no state.
    /// </summary>
    internal static class ConnectTagResolver
    {
        private const string TagsParam = "tags";

        /// <summary>
        /// The expected label shape of a forecast tag, <c>&lt;past&gt;+&lt;future&gt;</c>
        /// (e.g. "4+8" or "4+8 (2026)") — a pattern, not a fixed string. Matched as
        /// digits-plus-digits anywhere in the label; unparseable labels are refused.
        /// </summary>
        private static readonly Regex ForecastCyclePattern = new Regex(@"\d+\+\d+", RegexOptions.CultureInvariant);
        internal const string ForecastLabelFormat = "<past>+<future>";

        /// <summary>Validates every tag against the loaded configs: resolves ids or names
        /// (case-insensitively), requires DATE values to be positive unix seconds, requires
        /// a cycle label on forecast tags, and mutates each tag in-place with the resolved
        /// id and name.</summary>
        public static void Resolve(
            TagConfs tagConfigs,
            TagsValues tagValues)
        {
            // No tags is a valid request, so this returns before the configs are checked.
            if (tagValues == null || tagValues.Count == 0) return;

            // Tags were supplied but there is nothing to resolve them against, so this fails
            // instead of quietly passing them through unresolved.
            if (tagConfigs == null || tagConfigs.Count == 0)
            {
                throw new AgentRequiredParamException(
                    TagsParam,
                    "no filebox tag configuration is available, so these tags cannot be resolved; connect without tags");
            }

            foreach (var tag in tagValues)
            {
                var config = Match(tagConfigs, tag);
                // A DATE value is replaced by the parsed long, so the tag leaves here holding a
                // number even when it arrived as text such as "1756598400".
                if (config.type == "DATE")
                {
                    tag.value = RequireUnixSeconds(tag);
                }
                // The caller's id and name are overwritten with the config's, so a tag given by
                // name alone leaves with its id filled in and the configured spelling of its name.
                tag.id = config.id;
                tag.name = config.name;
                // The forecast check runs after the name is overwritten, so the error message
                // shows the configured name rather than whatever casing the caller used.
                if (IsForecastTag(config))
                {
                    RequireForecastCycleLabel(tag);
                }
            }
        }

        /// <summary>
        /// A forecast tag needs a label containing the cycle; a null or unparseable
        /// label is refused up front with the expected shape.
        /// </summary>
        private static void RequireForecastCycleLabel(TagValue tag)
        {
            // The pattern is not anchored, so "FY 4+8 plan" passes; it only needs digits, a plus
            // and digits somewhere in the label.
            if (!tag.label.IsNullOrWhiteSpace() && ForecastCyclePattern.IsMatch(tag.label)) return;

            throw new AgentRequiredParamException(
                TagsParam,
                $"tag '{tag.name}' needs a label containing the cycle as {ForecastLabelFormat} " +
                "(e.g. \"4+8\" or \"4+8 (2026)\"), got '" + tag.label +
                "'. The scenario cycle and the planning scenario are both parsed from this label, not from the value — the value stays the period itself. Take the label from the tag's allowed values in agent.list_filebox_options.");
        }

        private static bool IsForecastTag(TagConf config) => IsForecastTagName(config.name);

        /// <summary>
        /// Forecast tags are the "Forecast" and "Forecast (New)" tag names, matched
        /// case-insensitively by name only.
        /// </summary>
        internal static bool IsForecastTagName(string tagName) =>
            !tagName.IsNullOrWhiteSpace() &&
            (tagName.CmpNoCase("Forecast") || tagName.CmpNoCase("Forecast (New)"));

        private static TagConf Match(
            TagConfs tagConfigs,
            TagValue tag)
        {
            if (tag == null)
            {
                throw new AgentRequiredParamException(
                    TagsParam,
                    "tags contains a null entry; every tag needs a name and a value (" + KnownNames(tagConfigs) + ")");
            }
            // An id above zero takes priority and the name is ignored, even if the name points to
            // a different config; zero or a negative id falls through to matching by name.
            if (tag.id > 0)
            {
                var byId = tagConfigs.FirstOrDefault(c => c.id == tag.id);
                if (byId == null)
                {
                    throw new AgentRequiredParamException(
                        TagsParam,
                        $"unknown tag id {tag.id}; use an id or name from agent.list_filebox_options tagConfigs ({KnownNames(tagConfigs)})");
                }
                return byId;
            }

            if (tag.name.IsNullOrWhiteSpace())
            {
                throw new AgentRequiredParamException(
                    TagsParam,
                    "every tag needs a name (or a numeric id) from agent.list_filebox_options tagConfigs (" + KnownNames(tagConfigs) + ")");
            }
            // The first config whose name matches wins; configs with blank names are skipped and
            // can never be matched by name.
            var byName = tagConfigs.FirstOrDefault(c => !c.name.IsNullOrWhiteSpace() && c.name.CmpNoCase(tag.name));
            if (byName == null)
            {
                throw new AgentRequiredParamException(
                    TagsParam,
                    "unknown tag '" + tag.name + "'; valid tags are " + KnownNames(tagConfigs));
            }
            return byName;
        }

        /// <summary>A date tag's value must be a positive unix timestamp in seconds.</summary>
        private static long RequireUnixSeconds(TagValue tag)
        {
            var raw = tag.value?.ToString();
            // Parsing needs a whole number, so "1756598400.5" or an empty value fails, and so do
            // zero and negative numbers.
            if (!long.TryParse(raw, out var seconds) || seconds <= 0)
            {
                throw new AgentRequiredParamException(
                    TagsParam,
                    "tag '" + tag.name + "' is a date tag: its value must be a positive unix timestamp in SECONDS (e.g. 1756598400 for 2026-08-31), not '" + raw + "'. The server rounds it to the tag's period.");
            }
            return seconds;
        }

        /// <summary>
        /// Blank names are left out of the list shown in error messages, and an empty list produces
        /// an empty string.
        /// </summary>
        private static string KnownNames(TagConfs tagConfigs) =>
            string.Join(", ", tagConfigs.Where(c => !c.name.IsNullOrWhiteSpace()).Select(c => c.name));
    }
}
