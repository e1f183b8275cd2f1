using System;

namespace AddinInterfaces.Models.Errors
{
    /// <summary>
    /// Data error base container in order maintain a sequence of data errors.
    /// </summary>
    public class DataError
    {


        /// <summary>
        /// Errors are grouped by this file name.
        /// </summary>
        public string File { get; set; }
        public string Description { get; set; }

        /// <summary>
        /// Generic convinence parameter to pass additional information per source.
        /// E.G For broken widget link, TableId parameter is passed. 
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// Order key used when listing errors.
        /// </summary>
        public int Sort { get; set; }

        /// <summary>
        /// Source, Severity and Type are the fields the IDataErrorsAPI clear methods filter on.
        /// </summary>
        public DataErrorSource Source { get; set; }

        public DataErrorSeverity Severity { get; set; }

        public DataErrorType Type { get; set; }

        /// <summary>
        /// Ribbon UI group name e.g TablesGroup, FiltersGroup,  .. etc.
        /// This is used to preform UI refreshes.
        /// </summary>
        public string GroupName { get; set; }

        /// <summary>
        /// SelectAction 
        /// 
        /// Preformed by user to resolve data error. This string can be used as a name of push button, or menu item.
        /// </summary>
        public string SelectAction { get; set; }

        /// <summary>
        /// Shape[Data Error].Name
        /// </summary>
        public string ShapeName { get; set; }
    }

    /// <summary>
    /// Levels are declared from least to most severe.
    /// </summary>
    public enum DataErrorSeverity
    {
        Info, Warning, Error
    }

    /// <summary>
    /// TaskPane is the first value, so it is the default for a new DataError, not None.
    /// </summary>
    public enum DataErrorSource
    {
        TaskPane,
        None,
        Ribbon,
        Backstage,
        BackstageLogged,
        Analytics
    }

    /// <summary>
    /// The error categories used by ClearAllForType.
    /// </summary>
    public enum DataErrorType
    {
        BrokenWidgetReference,
        Calculation,
        DataRefresh,
        FilterDynamicRange,
        RemoveDynamicRange,
        RenameDynamicRange,
        UpdateFilterChildes,
        ChangeDateFilter,
        ChangeDateRangeTargets,
        HideFilterLabels,
        UpdateVisualFilter,
        SwitchDimension,
        SwitchVisualDimension,
        UpdateDynamicRangeLocation,
        UpdateTableLocation,
        ChangeDrillDownLocation,
        ApplyFilters,
        OpenTalveZoWorkbook,
        ConnectToTalveZoFile,
        SubmitNewFile,
        SubmitFile,
        SubmitVersion,
        InsertMissingCells,
        ProcessTagBeforeSubmit,
        CreateTable,
        PublishFunctionBySelection,
        PublishFunctionByUpdate,
        PublishFunctionByDelete,
        SslIncompatibility,
        RefreshDynamicRanges,
        Onedrive,
        WorkbookHash
    }
}
