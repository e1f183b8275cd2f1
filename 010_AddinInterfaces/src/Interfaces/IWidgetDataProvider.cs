using AddinInterfaces.Models;
using AddinInterfaces.Models.Filters;
using AddinInterfaces.Models.Widgets;
using DotNetUtils;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace AddinInterfaces.Interfaces
{
    /// <summary>
    /// Caches widget schemas and data by id and tracks fetches in progress.
    /// </summary>
    public interface IWidgetDataProvider
    {
        bool WidgetsInfoForSelectorsRecalculated { get; set; }
        FileWidgets Widgets { get; }
        IUIContext UiContext { get; set; }
        IFilterStorage GlobalFilterStorage { get; set; }
        IFilterStorage TableFilterStorage { get; set; }
        ManagedFileServerData GetOrCreateServerData(string file);
        void SaveFileWidgetFilters(ICallContext context);
        Task<WidgetSchema> TryReloadSchema(ICallContext context, WidgetBaseInfo widget, bool newFormula, bool newTable);
        WidgetData GetCachedWidgetData(int id);
        /// <summary>
        /// wait chooses between blocking until the data is loaded and returning at once.
        /// </summary>
        WidgetData RegisterDataIfNotExists(ICallContext context, int id, WidgetConfigs configs, FilterValuesList globalFilters, FilterValuesList widgetFilters,
            Val selectorValues, AnalyticsData analytics, bool wait);

        void Dispose();

        bool IsFetching(ICallContext context, WidgetSchema widget);

        bool StartedFetching(ICallContext context, WidgetSchema widget);

        bool RegisterSchemaIfNotExists(ICallContext context, int id, AnalyticsData analytics, CancellationToken cts, bool wait);


        Task LoadWidgetSchemas(bool wait, ICallContext context);
        /// <summary>
        /// The filter id arguments are optional and default to null.
        /// </summary>
        Task LoadWidgetsData(ICallContext context, AnalyticsData analytics, bool wait, int? fileGlobalFiltersId = null, int? fileTablesFiltersId = null);

        /// <summary>
        /// get schema as Task - no timeout 
        /// </summary>
        Task<(WidgetSchema, MultiParamResultHttp)> PullSchema(ICallContext context, int id,CancellationToken cts);

        /// <summary>
        /// filter widgets by filter
        /// </summary>
        List<int> FilterWidgetsIdsById(int id);

        WidgetSchemaWrapper GetWidgetSchemaWrapper(int id);
        WidgetSchema GetWidgetSchema(int id);

        void ClearAll();

        /// <summary>
        /// UpdateSchema replaces; AddSchemaIfNotExists keeps the existing entry.
        /// </summary>
        void UpdateSchema(int id, WidgetSchema schema);

        /// <summary>
        /// Goes to the server only when the cached schema is not current.
        /// </summary>
        void UpdateSchemaFromServerIfNotCurrent(ICallContext context, int id, CancellationToken cts);

        void AddSchemaIfNotExists(int id, WidgetSchema schema);

        void AddSchemaToCache(ICallContext context, WidgetSchema schema);

        bool IsFetchingSchemaData(ICallContext context, int id);

        Task<bool> RefreshObject(ICallContext context, object o, AnalyticsData analytics = null);
        ManagedFileServerData GetOrCreateActiveFileServerData();
        Task<bool> ConnectToServerFromUI(ICallContext context);
    }
}
