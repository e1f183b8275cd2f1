/*
 * Holds settings whose flagged properties are stored under the lowercase names in their DataMember
 * attributes. CalculateModeOnRefresh and EnableSubmitWithNoData carry no DataMember, so the
 * contract leaves them out, and the calculate mode is kept only as the bool CalculateOnRefresh.
 */
using System.Runtime.Serialization;

namespace AddinInterfaces.Models
{
    [DataContract]
    public class SettingsModel
    {
        private CalculateMode _calculateModeOnRefresh = CalculateMode.Default();

        /// <summary>
        /// The bool decides the mode: each get rewrites the stored object's flag, true giving
        /// manual and false automatic, while its other parts are kept.
        /// </summary>
        public CalculateMode CalculateModeOnRefresh
        {
            get
            {
                _calculateModeOnRefresh.CalculateModeFlag = CalculateOnRefresh
                    ? CalculateModeFlag.manual
                    : CalculateModeFlag.automatic;
                return _calculateModeOnRefresh;
            }
            set
            {
                // Setting a mode also sets the bool, so a manual flag gives true and any other
                // flag gives false; the next get then reports automatic for that false.
                _calculateModeOnRefresh = value;
                CalculateOnRefresh = _calculateModeOnRefresh.CalculateModeFlag == CalculateModeFlag.manual;
            }
        }

        /// <summary>
        /// Although named for the mode, this bool is what gets stored.
        /// </summary>
        [DataMember(Name = "calculateModeOnRefresh")]
        public bool CalculateOnRefresh { get; set; }

        [DataMember(Name = "newFunctionsMode")]
        public bool NewFunctionsMode { get; set; }

        [DataMember(Name = "refreshConnections")]
        public bool RefreshConnections { get; set; }

        [DataMember(Name = "refreshFileDataOnOpen")]
        public bool RefreshFileDataOnOpen { get; set; }

        [DataMember(Name = "reApplyWorksheetFilters")]
        public bool ReApplyWorksheetFilters { get; set; }

        [DataMember(Name = "submitWithNoData")]
        public bool SubmitWithNoData { get; set; }
        /// <summary>
        /// Not in the contract, so it is not stored with the other settings.
        /// </summary>
        public bool EnableSubmitWithNoData { get; set; }


        [DataMember(Name = "scanDuplicateRangesOnOpen")]
        public bool ScanDuplicateRangesOnOpen { get; set; }

        [DataMember(Name = "forecastModel")]
        public bool ForecastModel { get; set; }

        [DataMember(Name = "disableVersionUpdates")]
        public bool DisableVersionUpdates { get; set; }

        [DataMember(Name = "oldEndPointFunction")]
        public bool OldEndPointFunction { get; set; }

        [DataMember(Name = "dateTagTableFilter")]
        public bool DateTagTableFilter { get; set; }

        [DataMember(Name = "tableRefreshDisabled")]
        public bool TableRefreshDisabled { get; set; }

        [DataMember(Name = "disableSubmitWhenOthersWorking")]
        public bool DisableSubmitWhenOthersWorking { get; set; }

        [DataMember(Name = "showErrorsPaneOnRefresh")]
        public bool ShowErrorsPaneOnRefresh { get; set; }

        [DataMember(Name = "enableAutoDynamicRangesUpdates")]
        public bool EnableAutoDynamicRangesUpdates { get; set; }
    }
}
