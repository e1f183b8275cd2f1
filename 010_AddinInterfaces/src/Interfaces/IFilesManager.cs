using AddinInterfaces.Models;
using SyncInterfaces.Models;
using System.Threading.Tasks;
namespace AddinInterfaces.Interfaces
{
      /// <summary>
    /// IFilesManager: external logic for Excel Addin Excel
    /// </summary>
    public interface IFilesManager
    {
        /// <summary>
        /// currentVersionId is nullable; refreshAfterTagChange controls a refresh after tag values
        /// change; skipWidgets leaves the functions and tables as they stand around the save.
        /// </summary>
        Task<SubmitFileResult> SubmitFile(ICallContext context, TagValuesResolver tagValuesResolver, int? currentVersionId, bool refreshAfterTagChange,
            string password, string scenario, AnalyticsData analytics, bool showInDashboard = true, bool skipWidgets = false);

        Task<bool> ConnectFile(ICallContext context, string password, AnalyticsData analytics);

        /// <summary>
        /// Links the open workbook to an existing document by its id.
        /// </summary>
        Task<bool> ConnectToExisting(ICallContext context, string documentName, int existingDocument, TagsValues tags, string password, string scenario, AnalyticsData analytics);

        Task<Models.Filebox.ConnectFileResult> CreateFileBox(ICallContext context, string documentName, TagConfs tagConfigs, TagsValues tagValues,
            int existingDocumentId, int? parent, string password, string scenario, string useType, System.Collections.Generic.IReadOnlyList<string> kinds,
            AnalyticsData analytics);

        void Init();

        bool IsSyncConnect();

     }
}
