/*
 * A plain settings bag of on/off switches plus one calculation mode, with public getters and
 * setters and no logic of its own. Every bool starts false and RefreshCalculateMode starts at its
 * enum's zero value until a caller sets it, so a new instance means every feature named here is
 * off.
 */
namespace AddinInterfaces.Models
{
    public class ExcelStorageProps
    {
        public bool IsForecastModel { get; set; }
        public bool EnableDataCache { get; set; }
        public bool EnableOldFunctionEndpoint { get; set; }
        public bool ScanDuplicateRangesOnOpen { get; set; }
        public bool IsNoDataOnSubmit { get; set; }
        public bool IsReapplySheetFilters { get; set; }
        public bool IsRefreshDataOnOpen { get; set; }
        public bool IsRefreshConnections { get; set; }
        public bool IsNewFunctionsMode { get; set; }
        public bool DateTagTableFilter { get; set; }
        public bool TablesRefreshDisabled { get; set; }
        public bool DisableSubmitWhenOthersAreWorking { get; set; }
        public bool ShowErrorsPaneOnRefresh { get; set; }
        public bool EnableDynamicRangeAutoUpdate { get; set; }
        public bool DynamicRangeForecastMode { get; set; }
        public bool SyncObjectsOnCopiedSheet { get; set; }
        public bool HighlightDrObjects { get; set; }
        public bool SaveDataPayload { get; set; }
        public CalculateMode RefreshCalculateMode { get; set; }
    }
}
