/*
 * Declares the contract of a provider for server-side widget objects. It adds or updates
 * functions, metrics and widgets, loads them from configs, and refreshes their data. Every
 * asynchronous member takes the ICallContext of the call it serves.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using AddinInterfaces.Models.Functions;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Widgets;

namespace AddinInterfaces.Interfaces.Data
{
    /// <summary>
    /// Keeps one kind of server object of the open files (functions, tables, publish objects) and
    /// their data.
    /// </summary>
    public interface IServerDataProvider
    {
        void Init();
        Task AutoAddAllFunctions(ICallContext context);
        /// <summary>
        /// Takes only a metric id and returns an insert result rather than a Widget like the
        /// AddOrUpdate overloads.
        /// </summary>
        Task<AddinInterfaces.Models.Widgets.MetricInsertResult> AddOrUpdateMetric(ICallContext context, int metricId);
        Task LoadMetrics(ICallContext context, WidgetConfigs allConfigs);
        Task LoadUnloadedMetrics(ICallContext context);
        Task<bool> GetDataWithDependencies(ICallContext context, Widgets widgets);
        /// <summary>
        /// There are three AddOrUpdate overloads: from a config alone, from a config with a schema
        /// already in hand, or from an id with a flag choosing whether data is fetched too.
        /// </summary>
        Task<Widget> AddOrUpdate(ICallContext context, WidgetConfig config);
        Task<Widget> AddOrUpdate(ICallContext context, WidgetConfig config, WidgetSchema schema);
        /// <summary>
        /// ignoreEmptyOrError defaults to false, so a caller gets the strict behaviour unless it
        /// asks otherwise.
        /// </summary>
        Task<Widget> AddOrUpdate(ICallContext context, int id, bool getData, bool ignoreEmptyOrError = false);
        /// <summary>
        /// Both flags default to false; this overload names no widget set, while the overload
        /// further down takes a Widgets collection and requires deleteAndRecalcData.
        /// </summary>
        Task<bool> RefreshData(ICallContext context, bool deleteAndRecalcData = false, bool refreshPivotsAndConnections = false, AnalyticsData analytics = null);
        /// <summary>
        /// cellsToRecalc is optional and null by default, so callers that pass nothing name no
        /// cells to recalculate.
        /// </summary>
        Task<bool> GetPartialData(ICallContext context, Widget widget, FunctionDataRequest requestParams, AnalyticsData analyticsData,
            IList<Microsoft.Office.Interop.Excel.Range> cellsToRecalc = null);
        List<string> GetSheetNamesWithDeletedPublishItems(ICallContext context);
        Task<bool> RefreshData(ICallContext context, bool deleteAndRecalcData, Widgets objects, bool refreshPivotsAndConnections = false, AnalyticsData analytics = null);
    }
}
