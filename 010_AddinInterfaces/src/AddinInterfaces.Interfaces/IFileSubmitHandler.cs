using AddinInterfaces.Models;
using SyncInterfaces.Models;
using System.Threading.Tasks;

namespace AddinInterfaces.Interfaces
{
    /// <summary>
    /// A menu handler that can submit the file (upload a version), asking the user for the
    /// workbook password when needed; the publish flow calls it after creating a widget.
    /// </summary>
    public interface IFileSubmitHandler
    {
        Task<SubmitFileResult> SubmitFile(ICallContext context, TagValuesResolver tagValuesResolver = null,
            int? currentVersionId = null, bool refreshAfterTagChange = false, AnalyticsData analytics = null,
            bool showInDashboard = true, string password = null, bool skipWidgets = false);

        string ExtractUserPassword(ICallContext context);
    }
}
