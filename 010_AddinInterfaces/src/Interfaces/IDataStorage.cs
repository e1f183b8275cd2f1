/*
 * Declares storage of the add-in's settings and models inside a workbook. Most members take the
 * workbook or container as an untyped object, so any host object compiles and a wrong kind fails
 * only at run time. Save/Load, Get/Set and Is/Set pairs cover favourites, filters, selectors,
 * widget and table configs, dynamic ranges, publish items, reports, budgets and flags for refresh,
 * submit and error display. ClearCache takes no workbook, so it does not work per file.
 */
using AddinInterfaces.Models;
using AddinInterfaces.Models.DynamicRanges;
using AddinInterfaces.Models.Filters;


using AddinInterfaces.Models.Widgets;
using System.Globalization;

namespace AddinInterfaces.Interfaces
{
    public interface IDataStorage
    {
        string StorageContainerName { get; }

        /// <summary>
        /// Returns bool while most save members return void, so only a few writes report success.
        /// </summary>
        bool SaveFavorites(object container, FavoriteDrillDowns favoritesDrillDowns);

        FavoriteDrillDowns LoadFavorites(object container);

        Talvezo.DotNet.Models.DatePickerSettings GetDatePickerSettings(object container);
        void SetDatePickerSettings(object container, Talvezo.DotNet.Models.DatePickerSettings settings);
        bool IsSaveDataPayload(object wb);
        bool IsSyncObjectsOnCopiedSheet(object wb);

        string GetReportingCurrency(object document);

        void SaveRibbonFilters(object container, RibbonFilters ribbonFilters);

        /// <summary>
        /// The last refresh is a long timestamp; AddLastRefresh writes it and GetLastRefresh reads
        /// it.
        /// </summary>
        long GetLastRefresh(object container);

        void AddLastRefresh(object container, long timestamp);

        /// <summary>
        /// Widget filters are saved from Widgets but loaded as WidgetFiltersStorages, so the write
        /// type and the read type differ.
        /// </summary>
        void SaveWidgetFilters(object container, Widgets widgets);

        WidgetFiltersStorages LoadWidgetsFilters(object container);

        RibbonFilters LoadRibbonFilters(object container);

        /// <summary>
        /// Global filters and table filters are both saved from a FilterValuesList and both loaded
        /// as a single WidgetFiltersStorage.
        /// </summary>
        void SaveGlobalFilters(object container, FilterValuesList globalFilters);
        WidgetFiltersStorage LoadTableFilters(object container);

        void SaveTableFilters(object wb, FilterValuesList tableFilters);

        WidgetFiltersStorage LoadGlobalFilters(object container);

        CalculateMode GetDataCalculateMode(object wb);

        InputObjects GetInputObjects(object wb);
        
        void SetInputObjects(object wb, InputObjects inputObjects);


        void SaveDataSelectors(object container, DataSelectors dataSelectors);

        void SaveSelectorActiveValues(object container, ValuesAxis activeValues);

        ValuesAxis LoadSelectorActiveValues(object container);

        WidgetConfigs LoadWidgetConfigs(object wb);

        /// <summary>
        /// mergeWithExisting has no default, so every caller must state whether to merge.
        /// </summary>
        void SaveWidgetConfigs(object wb, WidgetConfigs models, bool mergeWithExisting);

        void CreateStorage(object wb);

        void ClearCache();

        /// <summary>
        /// These nullable bools have three states, so callers must handle null as well as true and
        /// false; the other Is members return a plain bool.
        /// </summary>
        bool? IsNewFunctionsMode(object wb);

        bool? IsRefreshConnections(object wb);
        bool? IsRefreshDataOnOpen(object wb);

        /// <summary>
        /// Table configs are read and deleted by a string key.
        /// </summary>
        void AddOrUpdateConfigStorage(object wb, TableConfigStorage tableConfigStorage);

        TableConfigStorage GetTableConfig(object wb, string key);

        void DeleteTableConfigStorage(object wb, string key);

        bool IsReapplySheetFilters(object wb);
 
        bool IsNoDataOnSubmit(object wb);

        bool IsScanDuplicateRangesOnOpen(object wb);

        bool IsForecastModel(object wb);

        bool IsOldFunctionEndpoint(object wb);

        bool IsDrTablesRefreshDisabled(object wb);

        bool IsDateTagTableFilter(object wb);

        void SetStorageProps(object wb, object o);

        void SetLocalCulture(object wb, CultureInfo culture);

        void SetIsWorkbookPasswordSet(object wb, bool b);

        bool IsWorkbookPasswordSet(object wb);

        void SetRefreshTablesDisabled(object wb, bool mode);

        void SetRefreshDataOnOpen(object wb, bool mode);

        /// <summary>
        /// Reads by file name or by workbook object, but SetShowEmptyCellsErrors below takes only
        /// the workbook.
        /// </summary>
        bool IsShowEmptyCellsErrors(string  fileName);
        bool IsShowEmptyCellsErrors(object wb);

        void SetShowEmptyCellsErrors(object wb, bool mode);
   
        bool IsDisableSubmitWhenOthersAreWorking(object wb);

        bool IsPublishCompressImages(object container);

        void SetPublishCompressImages(object container,  bool compressImages);

        bool IsShowErrorsPaneOnRefresh(object wb);
        bool IsEnableDynamicRangeRefresh(object wb);
        void SetEnableDynamicRangeRefresh(object container, bool update);
        string GetSavingPlatform(object wb);
        void SetReportingCurrency(object wb, string currencyCode);

        bool IsEnableDynamicRangeAutoUpdate(object wb);

        void SetEnableDynamicRangeAutoUpdate(object container, bool update);

        void SetShowErrorsPaneOnRefresh(object wb, bool show);

        /// <summary>
        /// Saving all dynamic ranges and adding one only if absent both return bool. Removal and
        /// lookup use the int schemaId.
        /// </summary>
        bool SaveDynamicRanges(object container, DynamicRangesStorage storage);

        bool AddDynamicRangesIfNotExists(object container, DynamicRangeStorage storage);

        DynamicRangesStorage GetDynamicRanges(object wb);

        void RemoveDynamicRange(object container, int schemaId);

        void UpdateDynamicRange(object container, DynamicRangeStorage storage);

       DynamicRangeStorage GetDynamicRange( object container, int schemaId);
        /// <summary>
        /// Unused function keys load as a List&lt;string&gt; but save from any
        /// IEnumerable&lt;string&gt;, and the save returns bool.
        /// </summary>
        System.Collections.Generic.List<string> LoadUnusedFunctionKeys(object wb);
        bool SaveUnusedFunctionKeys(object wb, System.Collections.Generic.IEnumerable<string> keys);
        bool IsDynamicRangeForecastMode(object wb);
        void SetDynamicRangeForecastMode(object container, bool update);
        void SetSavingPlatform(object wb, string savingPlatform);
        bool IsHighlightDrObjects(object wb);
        /// <summary>
        /// Publish item metadata and format snapshots each have an update member and a get member.
        /// </summary>
        void UpdatePublishItemsMetadata(object container, Talvezo.DotNet.Models.PublishItems.PublishItemsMetadata metadata);
        Talvezo.DotNet.Models.PublishItems.PublishItemsMetadata GetPublishItemsMetadata(object container);
        void UpdatePublishFormatSnapshots(object container, PublishItemFormatSnapshots snapshots);
        PublishItemFormatSnapshots GetPublishFormatSnapshots(object container);
        /// <summary>
        /// Reports and budgets use the same ReportsMetadata and ReportMetadata types with parallel
        /// members: save all, get all, update one, and remove or get one by int id.
        /// </summary>
        void SaveReportsMetadata(object container, Talvezo.DotNet.Models.ReportBuilder.ReportsMetadata reports);
        Talvezo.DotNet.Models.ReportBuilder.ReportsMetadata GetReportsMetadata(object container);
        void UpdateReportMetadata(object container, Talvezo.DotNet.Models.ReportBuilder.ReportMetadata report);
        void RemoveReportMetadata(object container, int id);
        Talvezo.DotNet.Models.ReportBuilder.ReportMetadata GetReportMetadata(object container, int id);
        void SaveBudgetsMetadata(object container, Talvezo.DotNet.Models.ReportBuilder.ReportsMetadata reports);
        Talvezo.DotNet.Models.ReportBuilder.ReportsMetadata GetBudgetsMetadata(object container);
        void UpdateBudgetMetadata(object container, Talvezo.DotNet.Models.ReportBuilder.ReportMetadata report);
        void RemoveBudgetMetadata(object container, int id);
        Talvezo.DotNet.Models.ReportBuilder.ReportMetadata GetBudgetMetadata(object container, int id);
    }
}
