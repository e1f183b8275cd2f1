/*
 * Models the server's reply to a polling request. It carries update times of tracked reports and
 * functions by widget id, records of open document versions, the newest release and template scan
 * states. AllReportsAndFunctions merges the two tracked lists into a fresh list on each read.
 * DoDecode passes down to the version records and the release record, skipping either when absent.
 * Open-document records expose a signature built by joining the signatures of the users who have
 * them open.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using DotNetUtils;
using SyncInterfaces.Interfaces;
using SyncInterfaces.Models;

namespace AddinInterfaces.Models
{
    [DataContract]
    public class PollingResponseAddin : ISafeJsonValues
    {
        [DataMember(Name = "tracked_reports")]
        public TrackedReportResponses TrackedReports { get; set; }

        [DataMember(Name = "tracked_functions")]
        public TrackedReportResponses TrackedFunctions { get; set; }

        [DataMember(Name = "tracked_versions")]
        public ReportOpenedFilesResponses TrackedVersions { get; set; }

        [DataMember(Name = "latest_release")]
        public LatestRelease LatestRelease { get; set; }

        /// <summary>The scan state of the organisation's table templates, by template id.</summary>
        [DataMember(Name = "table_templates_statuses")]
        public TableTemplatesStatuses TableTemplatesStatuses { get; set; }

        /// <summary>
        /// Reports come before functions, and a null or empty list is skipped. The result is a new
        /// list, so adding to it leaves the response unchanged.
        /// </summary>
        public TrackedReportResponses AllReportsAndFunctions
        {
            get
            {
                var result = new TrackedReportResponses();
                if (!TrackedReports.IsNullOrEmpty())
                {
                    result.AddRange(TrackedReports);
                }

                if (!TrackedFunctions.IsNullOrEmpty())
                {
                    result.AddRange(TrackedFunctions);
                }

                return result;
            }
        }

        public void DoDecode()
        {
            TrackedVersions?.DoDecode();
            LatestRelease?.DoDecode();
        }
    }

    [DataContract]
    public class ReportOpenedFilesResponses : List<ReportOpenedFilesResponse>, ISafeJsonValues
    {
        /// <summary>
        /// Returns the first record whose DocumentVersionId is set and equals id. Records without a
        /// version id never match, and an empty list gives null.
        /// </summary>
        public ReportOpenedFilesResponse GetByVersionId(int id)
        {
            if (Count == 0) return null;
            return this.FirstOrDefault(a => a.DocumentVersionId.HasValue && a.DocumentVersionId.Value == id);
        }

        public void DoDecode()
        {
            this.ForEach(a =>
            {
                a.DoDecode();
            });
        }
    }

    [DataContract]
    public class TrackedReportResponse
    {
        /// <summary>
        /// Nullable, so a tracked widget can arrive without an update time.
        /// </summary>
        [DataMember(Name = "update_time")]
        public long? UpdateTime { get; set; }

        [DataMember(Name = "id")]
        public int WidgetId { get; set; }
    }

    [DataContract]
    public class TrackedReportResponses : List<TrackedReportResponse>
    {
    }

    [DataContract]
    public class ReportOpenedFilesResponse : CreateDocumentResponse, ISchemaSignature
    {
        [DataMember(Name = "opened_by")]
        public OpenedUsers OpenedUsers { get; set; }

        [DataMember(Name = "document_version_id")]
        public int? DocumentVersionId { get; set; }

        [DataMember(Name = "last_submit_version_data")]
        public LastSubmitVersionData LastSubmitData { get; set; }

        /// <summary>
        /// Taken from the list of users who have the document open. OpenedUsers must be set before
        /// this is read.
        /// </summary>
        public string Signature => OpenedUsers.Signature;
    }

    [DataContract]
    public class OpenedUsers : List<OpenedUser>, ISchemaSignature
    {
        /// <summary>
        /// Joins each user's signature with "_" in list order, e.g. users with "a" and "b" give
        /// "a_b", and an empty list gives "". The same users in another order therefore give a
        /// different signature.
        /// </summary>
        public string Signature
        {
            get
            {
                if (Count == 0)
                    return "";
                var arr = this.Select(a => a.Signature).ToArray();
                return string.Join("_", arr);
            }
        }
    }

}
