// Second copies from IWidgetDataProvider.cs, kept out of the build (Compile Remove in the project file): the first commit's
// forms of members that another form, or nothing, replaced. Each block says where the built form stands.
using AddinInterfaces.Models;
using AddinInterfaces.Models.Widgets;
using System.Collections.Generic;
using AddinInterfaces.Models.Functions;
using System.Threading.Tasks;
using Excel = Microsoft.Office.Interop.Excel;

namespace AddinInterfaces.Interfaces
{
    public interface IWidgetDataProvider
    {
        // the first commit's schema and data cache members of IWidgetDataProvider; the interface built is the add-in manager's (005's AddinManager implements it), and nothing implements or calls these
        bool WidgetsInfoForSelectorsRecalculated { get; set; }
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
    }
}
