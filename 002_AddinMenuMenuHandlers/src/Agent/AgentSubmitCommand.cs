using System;
using System.Drawing;
using System.Threading.Tasks;
using AddinAPI;
using AddinInterfaces.AgentChannels;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using SyncInterfaces.Helpers;
using SyncInterfaces.Models;

namespace AddinMenu.MenuHandlers.Agent
{
    /// <summary>
    /// Submits the workbook to its FileBox through the same <see cref="Submit"/> handler
    /// the ribbon runs, with one difference: the agent can send a status alongside the submit.
    ///
    /// status is optional and exactly two values are accepted:
    ///   "final" — sets the version's custom file status to "Final";
    ///   "draft" — sets the version's custom file status to "Draft".
    /// Omit status for a plain submit, leaving the version's status untouched.
    /// </summary>
    [MenuHandler(Names = new[] { "agent.submit" })]
    public class AgentSubmitCommand : Submit
    {
        public override Bitmap GetBitmap(ICallContext context) { return null; }
        public override string GetLabel(ICallContext context) { return "agent.submit"; }
        public override void Init() { }

        public override async Task Do(ICallContext context)
        {
            string status = AgentParams.Optional<string>(context, "status");
            // Validation runs before the busy and connection checks, so a bad status is thrown as
            // a caller error even when submit would fail anyway.
            if (!string.IsNullOrWhiteSpace(status) && !status.Equals("final", StringComparison.OrdinalIgnoreCase) && !status.Equals("draft", StringComparison.OrdinalIgnoreCase))
            {
                throw new AgentRequiredParamException("status", "status must be 'final' or 'draft' (or omitted for no status change)");
            }

            // A busy add-in is reported as a result rather than thrown.
            if (IsRunningOrLoading(context, false))
            {
                Fail(context, "the add-in is busy (refreshing or loading); retry shortly");
                return;
            }

            // Both conditions are needed: a missing File and an unversioned or still-loading file
            // each mean there is nothing to submit to.
            if (context.File == null || !IsCurrentFileVersionedAndNotLoading(context))
            {
                Fail(context, "the workbook is not connected to a filebox — connect it first with agent.connect_file");
                return;
            }

            if (OfficeJsOrgPolicy.BlocksComAddin(Ctrl.AppContext?.ConfigSettings))
            {
                Fail(context, "your organization has moved to the new Talvezo add-in, so submitting from this add-in is disabled — install the new add-in and open this file there");
                return;
            }

            if (!IsEnabled(context))
            {
                Fail(context, "this workbook cannot be submitted — it may be read-only, protected, in use by others, disabled by a template rule, or you may not have permission to submit to this filebox");
                return;
            }

            // An agent submit must use the whole-workbook path.
            if (IsActiveFileLocationBased(context))
            {
                Fail(context, "location-based submit is not supported over the bridge; submit it from the ribbon");
                return;
            }

            // The status is written to the version's own tags as part of the submit.
            SubmitFileResult result = await SubmitFile(context,
                new TagValuesResolver(current => StatusTags(current, status)),
                null, false, null, true, null).ConfigureAwait(true);

            context.Agent.Result = new
            {
                success = result.Success,
                status = string.IsNullOrWhiteSpace(status) ? null : status.ToLowerInvariant(),
                error = result.Success ? null : "submit failed"
            };
        }

        private TagsValues StatusTags(TagsValues current, string status)
        {
            // Case-insensitive to match the check in Do; only "final" and "draft" get this far
            // with a value.
            if (string.Equals(status, "final", StringComparison.OrdinalIgnoreCase))
            {
                return DocumentVersion.CloneTagsAndSetValue(BuildTags(current), CommonTagNames.FILE_STATUS, "Final");
            }
            if (string.Equals(status, "draft", StringComparison.OrdinalIgnoreCase))
            {
                return DocumentVersion.CloneTagsAndSetValue(BuildTags(current), CommonTagNames.FILE_STATUS, "Draft");
            }
            // With no status, the tags are built the same way the base submit builds them, leaving
            // the file status as it was.
            return BuildTags(current);
        }

        private static void Fail(ICallContext context, string error)
        {
            // Result carries only success and error; no status field is set on failure.
            context.Agent.Result = new { success = false, error };
        }
    }
}
