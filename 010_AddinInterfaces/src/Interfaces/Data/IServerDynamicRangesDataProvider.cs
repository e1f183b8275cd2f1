/*
 * Declares the contract for dynamic ranges. It raises added, deleted and updated events, fetches
 * and caches schemas per file, and creates, updates, renames and deletes ranges. Most
 * server-facing calls return a success flag or a schema together with the MultiParamResultHttp of
 * the request.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using AddinInterfaces.Models;
using AddinInterfaces.Models.DynamicRanges;
using DotNetUtils;

namespace AddinInterfaces.Interfaces.Data
{
    /// <summary>
    /// Keeps the dynamic ranges of the open files: their schemas on the server and their rows in
    /// the sheets.
    /// </summary>
    public interface IServerDynamicRangesDataProvider
    {
        event DynamicRangeSchemaDelegate DynamicRangeDeleted;
        event DynamicRangeSchemaDelegate DynamicRangeAdded;
        event DynamicRangeSchemaUpdatedDelegate DynamicRangeUpdated;
        void Init();
        void UpdateDrFunctionCellsData(string cell, bool isMissingValue);
        /// <summary>
        /// Both useCache and goToServer default to true; a caller passes false to skip either
        /// source.
        /// </summary>
        Task<DynamicRangesSchemas> GetSchemas(ICallContext context, bool useCache = true, bool goToServer = true);
        Task<bool> SuppressZeros(ICallContext context);
        /// <summary>
        /// The two For overloads return a file's schemas synchronously, found either from a call
        /// context or from a bare file path.
        /// </summary>
        DynamicRangesSchemas For(ICallContext context);
        DynamicRangesSchemas For(string filePath);
        Task<bool> RefreshData(ICallContext context, AnalyticsData analytics = null);
        void MigratePreserveStaticValues(ICallContext context);
        /// <summary>
        /// Delete defaults deleteFromServer and deleteSchemaNamedRanges to true, but DeleteAll
        /// below defaults both to false. Moving a call from one to the other changes what is
        /// removed unless those flags are passed explicitly.
        /// </summary>
        Task<(bool success, MultiParamResultHttp httpResult)> Delete(ICallContext context, int schemaId, bool forceDelete = false, AnalyticsData analytics = null, bool deleteFromServer = true, bool deleteSchemaNamedRanges = true, bool isDeletedOnCreation = false);
        Task<(bool success, MultiParamResultHttp httpResult)> DeleteAll(ICallContext context, bool forceDelete = false, AnalyticsData analytics = null, bool deleteFromServer = false, bool deleteSchemaNamedRanges = false);
        /// <summary>
        /// shouldRefresh defaults to true; the list range and the formula range are passed as
        /// separate selections.
        /// </summary>
        Task CreateDynamicRange(ICallContext context, DynamicRangeSchema schema, ExcelExtensions.SelectedRange listRange, ExcelExtensions.SelectedRange formulaRange, bool shouldRefresh = true);
        Task<(DynamicRangeSchema dynamicRangeSchema, MultiParamResultHttp httpResult)> Add(ICallContext context, DynamicRangeSchema dynamicRangeSchema, AnalyticsData analytics = null);
        /// <summary>
        /// analytics is required here, unlike in Add and Rename; isNewServerSchema defaults to
        /// false.
        /// </summary>
        Task<(DynamicRangeSchema dynamicRangeSchema, MultiParamResultHttp httpResult)> Update(ICallContext context, DynamicRangeSchema dynamicRangeSchema, AnalyticsData analytics, bool isNewServerSchema = false);
        Task<(DynamicRangeSchema dynamicRangeSchema, MultiParamResultHttp httpResult)> Rename(ICallContext context, DynamicRangeSchema schema, string newName, AnalyticsData analytics = null);
    }
}
