using System;
using System.Collections.Generic;
using AddinInterfaces.Interfaces;

namespace AddinAPI.Analytics
{
    /// <summary>
    /// Single source of truth for COM-addin analytics events.
    ///
    /// Every mapped top-level user action (ribbon tab, ribbon button, cell context-menu
    /// item) is reported as one event,
    ///
    ///     Event: <c>COM addin action taken</c>   <c>property action_name: &lt;string&gt;</c>
    ///
    /// so dashboards filter one event on <c>action_name</c>. The mapping below is
    /// keyed by the raw <see cref="AnalyticsConstants"/> action names. Where one COM
    /// action covers several UI paths (e.g. all three submit ribbons), the optional
    /// <c>submit_status</c> property tells draft / regular / final apart, and
    /// <c>refresh_scope</c> does the same for refresh actions.
    /// </summary>
    public static class ComActionMap
    {
        /// <summary>The single Mixpanel event name for every COM addin action.</summary>
        public const string Event = "COM addin action taken";

        // Property keys on the Mixpanel event (kept together with the map).
        private const string ActionNameKey = "action_name";
        /// <summary>
        /// These key names are what dashboards filter on, so renaming one splits the data from
        /// events already sent.
        /// </summary>
        private const string SubmitStatusKey = "submit_status";
        private const string RefreshScopeKey = "refresh_scope";
        private const string EntryPointKey = "entry_point";

        /// <summary>
        /// Immutable mapping target; a null SubmitStatus or RefreshScope means that property is
        /// left off the event.
        /// </summary>
        private sealed class Target
        {
            public Target(string action, string submitStatus = null, string refreshScope = null)
            {
                Action = action;
                SubmitStatus = submitStatus;
                RefreshScope = refreshScope;
            }

            public string Action { get; }
            public string SubmitStatus { get; }
            public string RefreshScope { get; }
        }

        /// <summary>
        /// Unified actions that carry the <c>entry_point</c> property when the
        /// payload has one.
        /// </summary>
        private static readonly HashSet<string> EntryPointActions = new HashSet<string>(StringComparer.Ordinal)
        {
            "drill_down_by_pivot",
            "drill_down_list",
            "drill_down_clean",
            "drill_down_favorite",
            "add_table",
            "edit_table",
            "manage_tables",
            "refresh"
        };

        // Raw action -> unified action mapping.
        private static readonly IReadOnlyDictionary<string, Target> Map = new Dictionary<string, Target>(StringComparer.Ordinal)
        {
            // Ribbon — file / connection
            [AnalyticsConstants.SUBMIT_FILE] = new Target("submit_file", submitStatus: "regular"),
            [AnalyticsConstants.SUBMIT_DRAFT] = new Target("submit_file", submitStatus: "draft"),
            [AnalyticsConstants.SUBMIT_FINAL] = new Target("submit_file", submitStatus: "final"),
            [AnalyticsConstants.REFRESH_TABLES_FUNCTIONS_DATA] = new Target("refresh", refreshScope: "workbook"),
            [AnalyticsConstants.REFRESH_TABLES_FUNCTIONS_DATA_CONNECT] = new Target("refresh", refreshScope: "workbook"),
            [AnalyticsConstants.REFRESH_SELECTED_CELLS] = new Target("refresh", refreshScope: "selected_cells"),
            [AnalyticsConstants.REFRESH_SELECTED_CELLS_CONNECT] = new Target("refresh", refreshScope: "selected_cells"),
            [AnalyticsConstants.REFRESH_TABLE_DATA] = new Target("refresh", refreshScope: "table"),
            [AnalyticsConstants.REFRESH_TABLE_DATA_CONNECT] = new Target("refresh", refreshScope: "table"),
            [AnalyticsConstants.REFRESH_TABLES_DATA] = new Target("refresh", refreshScope: "all_tables"),
            [AnalyticsConstants.REPORT_REFRESH_DATA] = new Target("refresh", refreshScope: "functions"),
            [AnalyticsConstants.GET_LATEST] = new Target("get_latest_version"),
            [AnalyticsConstants.CONNECT_FILE] = new Target("connect_file"),

            // Ribbon — drill down
            [AnalyticsConstants.DRILL_DOWN_PIVOT] = new Target("drill_down_by_pivot"),
            [AnalyticsConstants.DRILL_DOWN_PIVOT_CONNECT] = new Target("drill_down_by_pivot"),
            [AnalyticsConstants.DRILL_DOWN_LIST] = new Target("drill_down_list"),
            [AnalyticsConstants.DRILL_DOWN_LIST_CONNECT] = new Target("drill_down_list"),
            [AnalyticsConstants.DRILL_DOWN_CLEAN] = new Target("drill_down_clean"),
            [AnalyticsConstants.DRILL_DOWN_FAVORITE] = new Target("drill_down_favorite"),

            // Ribbon — reporting / functions
            [AnalyticsConstants.REPORT_BUILDER_OPEN] = new Target("report_builder_open"),
            [AnalyticsConstants.OPEN_REPORT_BUILDER_DYNAMIC_SETTINGS] = new Target("report_builder_dynamic_settings"),
            [AnalyticsConstants.ADD_NEW_FUNCTION] = new Target("new_function"),
            [AnalyticsConstants.EDIT_EXISTING_FUNCTION] = new Target("edit_selected_function"),
            [AnalyticsConstants.OPEN_FUNCTIONS_MANAGEMENT] = new Target("manage_functions"),

            // Ribbon — tables
            [AnalyticsConstants.ADD_NEW_TABLE] = new Target("add_table"),
            [AnalyticsConstants.EDIT_EXISTING_TABLE] = new Target("edit_table"),
            [AnalyticsConstants.OPEN_TABLES_MANAGEMENT] = new Target("manage_tables"),

            // Ribbon — dynamic ranges / triggers / maintenance
            [AnalyticsConstants.DYNAMIC_RANGE_ADD_RIBBON] = new Target("add_dynamic_range"),
            [AnalyticsConstants.DYNAMIC_RANGE_ADD_MENU] = new Target("add_dynamic_range"),
            [AnalyticsConstants.DYNAMIC_RANGE_MANAGE_RIBBON] = new Target("manage_dynamic_ranges"),
            [AnalyticsConstants.DYNAMIC_RANGE_MANAGE_MENU] = new Target("manage_dynamic_ranges"),
            [AnalyticsConstants.ADD_REFRESH_TRIGGER] = new Target("add_refresh_trigger"),
            [AnalyticsConstants.MANAGE_REFRESH_TRIGGERS] = new Target("manage_refresh_triggers"),
            [AnalyticsConstants.CLEAN_NAMED_RANGES] = new Target("clean_named_ranges"),

            // Ribbon — filters (saved list)
            [AnalyticsConstants.OPEN_UNIFIED_MANAGE_FILTERS] = new Target("filters_manage_open"),
            [AnalyticsConstants.OPEN_GLOBAL_FILTERS_MANAGEMENT] = new Target("filters_manage_open"),
            [AnalyticsConstants.OPEN_TABLE_FILTERS_MANAGEMENT] = new Target("filters_manage_open"),
            [AnalyticsConstants.FILTERS_CLEAR] = new Target("filters_clear"),
            [AnalyticsConstants.APPLY_EXISTING_GLOBAL_FILTER] = new Target("filter_quick_apply"),
            [AnalyticsConstants.APPLY_EXISTING_TABLE_FILTER] = new Target("filter_quick_apply"),

            // Ribbon — lists / date picker / publish
            [AnalyticsConstants.OPEN_LISTS_MANAGEMENT] = new Target("lists_manage_open"),
            [AnalyticsConstants.OPEN_DATE_PICKER] = new Target("date_picker_open"),
            [AnalyticsConstants.SAVE_DATE_PICKER] = new Target("date_picker_changed"),
            [AnalyticsConstants.EMBEDDED_RANGE_CREATE] = new Target("create_embedded_range"),
            [AnalyticsConstants.EMBEDDED_RANGE_APPLY] = new Target("apply_embedded_range"),
            [AnalyticsConstants.MANAGE_EMBEDDED_RANGES] = new Target("manage_embedded_ranges"),
            [AnalyticsConstants.OPEN_PUBLISH_MANAGEMENT] = new Target("manage_embedded_ranges"),

            // Ribbon — modeling / output
            [AnalyticsConstants.ADD_TO_INPUT] = new Target("add_to_input"),
            [AnalyticsConstants.EXPORT_AS_VALUES] = new Target("export_as_values"),
            [AnalyticsConstants.EXPORT_AS_PDF] = new Target("export_as_pdf"),
            [AnalyticsConstants.SPLIT_FILE] = new Target("split_file"),
            [AnalyticsConstants.SHOW_ERRORS_PANE] = new Target("show_errors_pane"),
            [AnalyticsConstants.SETTINGS_OPEN] = new Target("settings_open"),
            [AnalyticsConstants.DOWNLOAD_COMPATIBLE_FILE] = new Target("download_compatible_file"),

            // Ribbon — account / misc
            [AnalyticsConstants.ACCOUNT_LOG_OUT_OPEN] = new Target("logout"),
            [AnalyticsConstants.ACCOUNT_LOG_OUT_OPEN_CONNECT] = new Target("logout"),
            [AnalyticsConstants.DR_CONTROL] = new Target("dr_control"),
            [AnalyticsConstants.FORMULA_BUILDER] = new Target("formula_builder"),
            [AnalyticsConstants.EDIT_TAG] = new Target("edit_tag"),
            [AnalyticsConstants.RELOAD] = new Target("reload"),
            [AnalyticsConstants.RELOAD_CONNECT] = new Target("reload"),
            [AnalyticsConstants.HELP_OPEN] = new Target("knowledge_base_open"),
            [AnalyticsConstants.HELP_OPEN_CONNECT] = new Target("knowledge_base_open"),

            // Ribbon — templater quick-apply / schema
            [AnalyticsConstants.APPLY_EXISTING_LIST] = new Target("list_quick_apply"),
            [AnalyticsConstants.DYNAMIC_RANGE_SCHEMA_UPDATE] = new Target("edit_dynamic_range"),

            // Ribbon — planning mode
            [AnalyticsConstants.ADD_PLANNING_MODE] = new Target("add_planning_mode"),
            [AnalyticsConstants.EDIT_PLANNING_MODE] = new Target("edit_planning_mode"),
        };

        /// <summary>
        /// If <paramref name="data"/> is a recognized COM UI action, rewrite the
        /// payload in place into the unified event: Mixpanel event
        /// <see cref="Event"/>, with <c>action_name</c> (+ disambiguating
        /// <c>submit_status</c> / <c>refresh_scope</c>, + <c>entry_point</c>) in
        /// the Mixpanel properties.
        ///
        /// Returns <c>false</c>, leaving the payload untouched, when any guard fails:
        /// <list type="bullet">
        ///   <item>not a UI-triggered COM event;</item>
        ///   <item>programmatic;</item>
        ///   <item>a Mixpanel event is already set;</item>
        ///   <item>the action has no mapping.</item>
        /// </list>
        /// </summary>
        public static bool TryApply(AnalyticsData data)
        {
            // Only the Excel-specific payload carries the UI flags, action name and entry point,
            // so any other AnalyticsData subtype is passed through unchanged.
            if (!(data is AnalyticsDataExcel analytics)) return false;
            // Both flags must agree: a UI-triggered action that is also marked programmatic is
            // still skipped, so automated refreshes do not inflate action counts.
            if (!analytics.UITriggered || analytics.Programmatic) return false;
            // A caller that already chose its own Mixpanel event wins; this map never overwrites
            // it or adds action_name to it.
            if (!string.IsNullOrEmpty(analytics.MixpanelEvent)) return false;

            // Lookup is ordinal and case-sensitive, so a raw action name that differs only in case
            // from an AnalyticsConstants value goes unmapped and returns false.
            if (string.IsNullOrEmpty(analytics.Action) || !Map.TryGetValue(analytics.Action, out var target))
            {
                return false;
            }

            // The payload is changed from here on, so every guard above must run before this line;
            // after it, true is always returned.
            analytics.MixpanelEvent = Event;
            // Properties the caller already set are kept, and keys written below replace any
            // existing value under the same key.
            var props = analytics.MixpanelProperties ?? (analytics.MixpanelProperties = new Dictionary<string, object>());
            props[ActionNameKey] = target.Action;
            // Only submit_file targets carry a status, e.g. SUBMIT_DRAFT gives
            // action_name=submit_file and submit_status=draft.
            if (target.SubmitStatus != null) props[SubmitStatusKey] = target.SubmitStatus;
            // Several raw refresh actions, with and without the connect variant, collapse into one
            // refresh action told apart only by refresh_scope, e.g. REFRESH_TABLE_DATA_CONNECT
            // gives refresh_scope=table.
            if (target.RefreshScope != null) props[RefreshScopeKey] = target.RefreshScope;
            // entry_point is added only for the unified actions listed in EntryPointActions and
            // only when the payload has one; adding a new action there has no effect until the
            // payload also sets EntryPoint.
            if (EntryPointActions.Contains(target.Action) && analytics.EntryPoint != null)
            {
                props[EntryPointKey] = analytics.EntryPoint;
            }
            return true;
        }
    }
}
