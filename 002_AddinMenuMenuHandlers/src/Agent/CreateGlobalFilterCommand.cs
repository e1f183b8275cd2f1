using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using AddinAPI;
using AddinInterfaces.AgentChannels;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Filters;
using AddinInterfaces.Models.Tables;
using AddinMenu.MenuHandlers.Reports.Filters;
using DotNetUtils;
using ExcelExtensions;
using Newtonsoft.Json;
using SyncInterfaces.Models;

namespace AddinMenu.MenuHandlers.Agent
{
    /// <summary>
    /// Creates a global filter definition on the server and places it in the workbook as one
    /// agent step.
    ///
    /// The filter is drawn at the active cell — select the target cell first, exactly as with
    /// every cell-writing agent command.
    ///
    /// On success the result carries the new filterId and whether it was placed in this
    /// workbook. Creating a filter does not imply placing it: when placement fails the stored
    /// filter is still reported, so the caller does not assume the create failed.
    /// </summary>
    [MenuHandler(Names = new[] { "agent.create_global_filter" })]
    public class CreateGlobalFilterCommand : AddGlobalFilters
    {
        internal const string ModifyDbFilter = "modify_db_filter";

        /// <summary>The path that still works when the caller is blocked.</summary>
        private const string AddFallbackHint = "Existing filters can still be placed with agent.add_global_filter";

        public override Bitmap GetBitmap(ICallContext context) => null;

        public override string GetLabel(ICallContext context) => "agent.create_global_filter";

        /// <summary>Parameters are validated in Do so they raise under ribbon dispatch too.</summary>
        public override Task Do(ICallContext context)
        {
            // The request and the refresh flag are built synchronously, so parameter exceptions
            // are raised before any async work starts.
            var request = BuildRequest(context);
            var refresh = AgentParams.OptionalBool(context, "refresh", true);
            return DoAsync(context, request, refresh);
        }

        /// <summary>The create request from agent params.</summary>
        internal static GlobalFilterCreateRequest BuildRequest(ICallContext context) => new GlobalFilterCreateRequest
        {
            Name = AgentParams.Required(context, "name"),
            Fields = AgentParams.IdList(context, "fieldIds", true)
                .Select(id => new GlobalFilterFieldRef { Id = id }).ToList(),
            Values = ParseValues(context),
            InjectOnly = AgentParams.OptionalBool(context, "injectOnly", false),
            IsExcluded = AgentParams.OptionalBool(context, "isExcluded", false)
        };

        private async Task DoAsync(ICallContext context, GlobalFilterCreateRequest request, bool refresh)
        {
            // Checked before the loading flag is set. Otherwise this step's own flag could make a
            // concurrent call look busy.
            if (IsRunningOrLoading(context, false))
            {
                Fail(context, "the add-in is busy (refreshing or loading); retry shortly");
                return;
            }
            if (!IsEnabled(context))
            {
                Fail(context, "global filters cannot be added to this workbook — it may be empty, a restricted split file, or you may not have permission");
                return;
            }
            if (!HasActiveCell(context))
            {
                Fail(context, "select a target cell first (agent.select_range) — the filter control is placed at the active cell");
                return;
            }

            // The file is marked as loading for the whole create-and-place step.
            Ctrl.WP.SetFileLoading(context, true);
            Ctrl.UI?.InvalidateRibbon();
            try
            {
                await CreateAndPlaceAsync(context, request, refresh);
            }
            finally
            {
                Ctrl.WP.SetFileLoading(context, false);
                Ctrl.UI?.InvalidateRibbon();
            }
        }

        /// <summary>
        /// Where the filter control would land. Virtual so a derived runner can decide
        /// differently.
        /// </summary>
        protected virtual bool HasActiveCell(ICallContext context)
            => context.RunningApp?.Cell.AsRange() != null;

        private async Task CreateAndPlaceAsync(ICallContext context,
            GlobalFilterCreateRequest request, bool refresh)
        {
            // Resolve the dashboard and check its permissions before the definition reaches
            // the server.
            var dashboard = await Ctrl.API.GetHiddenDashboard(context);
            // Id 0 or below counts as unresolved, and nothing is sent to the server.
            if (dashboard == null || dashboard.Id <= 0)
            {
                Fail(context, "could not resolve the workbook's filter dashboard, so the filter was not created");
                return;
            }
            // A missing or non-positive user id becomes null, which makes IsSomeoneElses false for
            // every dashboard.
            var me = Convert.ToInt32(Ctrl.AppContext?.ConfigSettings?.UserId);
            var selfUserId = me > 0 ? (int?)me : null;
            // Permission is decided before the templates fetch and the create call. A refused user
            // therefore never creates a filter on the server that could not be placed anyway.
            var cannotModify = CannotModifyFilters(dashboard, selfUserId);
            // A writable dashboard owned by someone else is allowed, because its permissions list
            // grants the right. It is only logged so the owner mismatch can be traced.
            if (!cannotModify && IsSomeoneElses(dashboard, selfUserId))
                LogHelper.Warn("agent.create_global_filter proceeding on a dashboard owned by another " +
                    $"user: {dashboard.ToLogString()}; userId={selfUserId}");

            if (cannotModify)
            {
                LogHelper.Warn("agent.create_global_filter refused: " + dashboard.ToLogString() + " " +
                    $"is not writable; userId={selfUserId}, " +
                    $"role={Ctrl.AppContext?.ConfigSettings?.Role}");
                Fail(context, NoPermissionMessage(dashboard, selfUserId));
                return;
            }

            var templates = await Ctrl.API.GetTemplates(context);
            if (templates == null)
            {
                Fail(context, "could not fetch the templates catalog, so the filter's type could not be resolved");
                return;
            }
            // Throws AgentRequiredParamException for an unknown, untyped or mixed-type field.
            // Nothing has reached the server at that point.
            request.Type = ResolveSharedType(templates,
                request.Fields.Select(f => f.Id).ToList());

            var created = await Ctrl.API.CreateGlobalFilter(context, dashboard.Id, request);
            // A null result and a result without a Filter both go to CreateFailureMessage. It
            // handles a null result as "no answer".
            if (created?.Filter == null)
            {
                Fail(context, CreateFailureMessage(created, dashboard.Id));
                return;
            }

            await PlaceAsync(context, created.Filter, refresh);
        }

        /// <summary>
        /// Whether the resolved dashboard cannot be written, for this user. The dashboard's
        /// own <c>permissions</c> list decides when populated; otherwise a dashboard owned by
        /// another user is treated as not writable.
        /// </summary>
        internal static bool CannotModifyFilters(HiddenDashboard dashboard, int? selfUserId)
        {
            // A null dashboard reports "not refused" here. The caller has already rejected null or
            // non-positive ids before calling this.
            if (dashboard == null)
                return false;
            // An empty or missing permissions list falls back to ownership. Then only a dashboard
            // proven to belong to another user is refused, and an unknown owner or unknown caller
            // id counts as writable.
            var permissions = dashboard.Permissions;
            if (permissions == null || permissions.Count == 0)
                return IsSomeoneElses(dashboard, selfUserId);

            // Matching trims each entry and ignores case, so " Modify_DB_Filter " grants the
            // right. Null entries are skipped.
            return !permissions.Any(p => ModifyDbFilter.Equals(p?.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>True when the dashboard belongs to a different user than the caller.</summary>
        internal static bool IsSomeoneElses(HiddenDashboard dashboard, int? selfUserId)
            => dashboard?.OwnerUserId is int owner && owner > 0 && selfUserId is int self && self > 0 && owner != self;

        /// <summary>
        /// A permission answer that names facts rather than advising, and that carries the
        /// dashboard id when the dashboard is someone else's.
        /// </summary>
        internal static string NoPermissionMessage(HiddenDashboard dashboard, int? selfUserId)
        {
            var id = dashboard?.Id ?? 0;
            if (IsSomeoneElses(dashboard, selfUserId))
                return $"this workbook's filter dashboard resolved to {id}, which belongs to user " +
                    $"{dashboard.OwnerUserId} and not to you ({selfUserId}) — so a global filter cannot be " +
                    "created here. This is a server-side resolution problem, not something to fix in the " +
                    $"request: report dashboard id {id} to Talvezo support. {AddFallbackHint}";

            return $"you do not have permission to create global filters on this workbook's filter dashboard " +
                $"({id}) — it needs {ModifyDbFilter}; ask a workspace admin. {AddFallbackHint}";
        }

        /// <summary>
        /// One failure per class of answer, because the agent's next move must differ: a
        /// refused permission will be refused again verbatim, a timeout may already have
        /// committed, a rate limit asks for a back-off and no more.
        /// </summary>
        internal static string CreateFailureMessage(GlobalFilterCreateResult result, int dashboardId)
        {
            // Forbidden is checked before the status code, so a permission refusal is never
            // reported as a generic 4xx definition error.
            if (result is { Forbidden: true })
                return $"the server refused this as a permission problem (HTTP {result.HttpStatus}) on this " +
                    $"workbook's filter dashboard{(dashboardId > 0 ? $" ({dashboardId})" : string.Empty)} — it needs " +
                    $"modify_db_filter. The definition was never judged, so rewriting it will not help: either ask a " +
                    $"workspace admin for the permission, or report the dashboard id to Talvezo support if that " +
                    $"dashboard is not yours. {AddFallbackHint}";

            var status = result?.HttpStatus;
            // No status means no answer was received. The create may still have committed, so the
            // caller is told to list filters before retrying.
            if (status == null)
                return "the global filter could not be created — the server did not answer (a timeout or gateway failure), which is transient: " +
                    "check agent.list_available_filters before retrying, it may have been created anyway";
            if (status == 401)
                return $"the global filter was not created — the session is no longer authenticated (HTTP {status}); " +
                    "re-authenticate and try again, the definition itself was never judged";
            // 429 and 408 are matched before the general 4xx range. Otherwise they would be
            // reported as a rejected definition, which the caller would then never resend.
            if (status == 429)
                return $"the server is rate-limiting this client (HTTP {status}) — transient, back off and resend the same definition";
            if (status == 408)
                return $"the server timed out reading the request (HTTP {status}) — transient, but it may have committed anyway: " +
                    "check agent.list_available_filters before retrying";
            // Any other 4xx is treated as a verdict on the definition itself, so resending it
            // unchanged would be refused again.
            if (status >= 400 && status < 500)
                return $"the server rejected the filter definition (HTTP {status}) — check name, fieldIds and values; " +
                    "resending the same definition will be rejected the same way";
            if (status >= 500)
                return $"the global filter could not be created on the server (HTTP {status}) — transient, safe to retry once";

            // This is reached for statuses below 400, such as a 2xx answer with no filter in it.
            // The filter may exist, so the caller must check before retrying.
            return $"the server answered HTTP {status} with no usable filter id — the filter may exist; " +
                "check agent.list_available_filters before retrying";
        }

        private async Task PlaceAsync(ICallContext context, CreatedGlobalFilter created, bool refresh)
        {
            var filterId = created.Id;
            var filterName = created.Name;
            FilterValues res;
            GlobalFilter globalFilter;
            try
            {
                // Placement runs after the server create has succeeded. Every failure from here on
                // is reported through CreatedButNotPlaced or CreatedWithError with ok = true, so
                // the caller does not recreate the filter.
                res = await Ctrl.GlobalFilters.AddOrReplaceFilter(context, filterId, null, false);
                // A result that is not a GlobalFilter is treated like a failed store.
                globalFilter = res?.Filter as GlobalFilter;
            }
            catch (Exception e)
            {
                LogHelper.Error("agent.create_global_filter store - " + e.GetType().Name);
                CreatedButNotPlaced(context, filterId, filterName, "the filter was created but could not be added to the workbook");
                return;
            }
            if (globalFilter == null)
            {
                CreatedButNotPlaced(context, filterId, filterName, "the filter was created but could not be added to the workbook");
                return;
            }

            context.Agent.Result = await DrawAndRefresh(filterId, globalFilter.Name, refresh,
                () => BuildGlobalFilter(context, globalFilter, Color.BlueViolet),
                () => context.File.AddRibbonFilter(context, new RibbonGlobalFilter(res, null, null)),
                () => Ctrl.WP.SetFullRefreshNeeded(context, true),
                () => Ctrl.WP.RefreshSchemasAndData(context, null));
        }

        /// <summary>
        /// The field ids' shared type, resolved from the templates catalog. Every field must
        /// be selectable, typed, and share one type with the others.
        /// </summary>
        internal static string ResolveSharedType(TemplateCatalog templates, List<int> fieldIds)
        {
            var byId = new Dictionary<int, TemplateFieldItem>();
            // Hidden fields are left out, so they count as unknown ids. If two templates share a
            // field id, the first one seen wins.
            foreach (var field in templates.SelectMany(t => t.Fields ?? new List<TemplateFieldItem>()))
                if (field != null && field.IsHidden != true && !byId.ContainsKey(field.Id))
                    byId[field.Id] = field;

            // The unknown-id check runs first, so the byId lookups below never miss.
            var unknown = fieldIds.Where(id => !byId.ContainsKey(id)).ToList();
            if (unknown.Count > 0)
                throw new AgentRequiredParamException("fieldIds",
                    $"no selectable field with id {string.Join(", ", unknown)} — resolve field ids with agent.list_templates");

            var untyped = fieldIds.Where(id => string.IsNullOrWhiteSpace(byId[id].Type)).ToList();
            if (untyped.Count > 0)
                throw new AgentRequiredParamException("fieldIds",
                    $"field {string.Join(", ", untyped)} has no type, so a filter type cannot be derived from it — choose a typed field");

            // Types are compared ordinally, so "Date" and "date" count as two different types. For
            // example, fields 4=Text and 7=Date are rejected.
            var types = fieldIds.Select(id => byId[id].Type).Distinct(StringComparer.Ordinal).ToList();
            if (types.Count > 1)
                throw new AgentRequiredParamException("fieldIds",
                    "all fields in one filter must share a type, got " +
                    string.Join(", ", fieldIds.Select(id => $"{id}=type {byId[id].Type}")));

            // fieldIds is assumed to be non-empty here. BuildRequest reads it with IdList(...,
            // true), so an empty list would make types[0] fail.
            return types[0];
        }

        private static List<string> ParseValues(ICallContext context)
        {
            // Omitting "values" gives null, which means a filter with no selection. This is
            // different from an explicit empty array, which is rejected below.
            string raw = null;
            if (!AgentParams.TryGet(context, "values", ref raw))
                return null;
            List<string> parsed;
            // Malformed JSON and the literal null are both reported with the same array-format
            // message.
            try { parsed = JsonConvert.DeserializeObject<List<string>>(raw); }
            catch (JsonException) { parsed = null; }
            if (parsed == null)
                throw new AgentRequiredParamException("values",
                    "expected a JSON string array, e.g. [\"Q1\",\"Q2\"]");
            // Blank entries are dropped before the emptiness check. For example, [" ", ""] is
            // rejected, while ["Q1", ""] becomes ["Q1"].
            parsed = parsed.Where(v => !string.IsNullOrWhiteSpace(v)).ToList();
            if (parsed.Count == 0)
                throw new AgentRequiredParamException("values",
                    "expected at least one non-blank value; omit values entirely to create the filter with no selection");
            return parsed;
        }

        private static object CreatedWithError(int filterId, string filterName,
            bool placed, string error) => new
            {
                ok = true,
                filterId,
                filterName,
                placed,
                refreshed = false,
                error
            };

        private static void CreatedButNotPlaced(ICallContext context, int filterId,
            string filterName, string error)
            => context.Agent.Result = CreatedWithError(filterId, filterName, false, error);

        private static void Fail(ICallContext context, string error)
            => context.Agent.Result = new { ok = false, placed = false, refreshed = false, error };

        /// <summary>
        /// Draws the control, registers its ribbon entry and then refreshes, in that order.
        /// The steps are delegates so a caller can supply its own drawing.
        ///
        /// refresh:false stops after the control is registered and records that the
        /// recalculation was deliberately deferred; a refresh that was attempted and failed is
        /// reported as exactly that, so a caller polling refreshed knows which case it is.
        /// </summary>
        internal static async Task<object> DrawAndRefresh(int filterId, string filterName,
            bool refresh, Action drawCells, Action registerRibbon, Action deferRefresh,
            Func<Task<bool>> refreshAsync)
        {
            // placed and registered record how far the steps got, so the catch can say exactly
            // which stage failed.
            var placed = false;
            var registered = false;
            try
            {
                drawCells();
                placed = true;
                registerRibbon();
                registered = true;
                // With refresh off, the full-refresh flag is set instead, so the pending
                // recalculation is not lost. The result still says refreshed = false, and its
                // error text explains that this was deliberate.
                if (!refresh)
                {
                    deferRefresh();
                    return new
                    {
                        ok = true,
                        filterId,
                        filterName,
                        placed = true,
                        refreshed = false,
                        error = "refresh was skipped (refresh:false) — the change is stored but values are not recalculated yet; " +
                            "run refresh_ribbon once when you have finished this batch of filter changes"
                    };
                }
                // A refresh that returns false is reported with ok = true and placed = true. Only
                // refreshed is false, and the error warns that values may be stale.
                return await refreshAsync() ? new
                {
                    ok = true,
                    filterId,
                    filterName,
                    placed = true,
                    refreshed = true
                } : CreatedWithError(filterId, filterName, true,
                    "the change was applied but the refresh did not complete — values may be stale, so re-read anything you rely on");
            }
            catch (Exception e)
            {
                LogHelper.Error($"agent.create_global_filter render - {e.GetType().Name} (placed={placed}, registered={registered})");
                // The three stages map to the progress flags: nothing drawn, drawn but no ribbon
                // entry, or drawn and registered with the refresh failing. The last two tell the
                // caller not to create the filter again, because a retry would leave a second copy
                // in the workbook.
                var stage = !placed
                    ? "the filter was created and stored but could not be drawn or refreshed"
                    : !registered
                        ? "the filter was created and drawn into the workbook, but its ribbon entry could not be added — run refresh_ribbon, do NOT create it again"
                        : "the filter was created and drawn into the workbook, but the refresh did not complete — run refresh_ribbon, do NOT create it again";
                // Still reports ok = true, because the server-side filter exists whatever happened
                // locally. placed carries whether cells were drawn before the failure.
                return CreatedWithError(filterId, filterName, placed, stage);
            }
        }
    }
}
