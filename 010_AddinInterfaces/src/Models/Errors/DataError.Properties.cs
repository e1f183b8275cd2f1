/*
 * Declares the display and routing properties of a data error and three enums that classify errors
 * by severity, source and type. Several enum names alias one value, so texts in other casings or
 * spellings map to the same member when parsed.
 */
using System;

namespace AddinInterfaces.Models.Errors
{
    /// <summary>
    /// Data error base container in order maintain a sequence of data errors.
    /// </summary>
    public partial class DataError
    {


        public string Description { get; set; }

        /// <summary>What the card is about (a metric's or operand's name), shown beside its text.</summary>
        public string Subject { get; set; }

        public int Sort { get; set; }

        public DataErrorSource Source { get; set; }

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
    /// Info, Warning, Error and None take 0 to 3. The names after them are aliases, so ERROR and
    /// error equal Error (2) and NOTIFICATION equals Info (0). ToString on an aliased value may
    /// yield any of its names.
    /// </summary>
    public enum DataErrorSeverity
    {
        Info, Warning, Error,
        None,
        error = Error,
        warning = Warning,
        ERROR = Error,
        WARNING = Warning,
        NOTIFICATION = Info
    }

    /// <summary>
    /// Values count up from TaskPane at 0, so Function is 8 and FUNC is an alias for it; List
    /// follows the explicit alias and takes 9.
    /// </summary>
    public enum DataErrorSource
    {
        TaskPane,
        None,
        Ribbon,
        Backstage,
        BackstageLogged,
        Analytics,
        dataError,
        structureError,
        Function,
        FUNC = Function,
        List
    }

    /// <summary>
    /// No explicit values: each member takes the next integer from BrokenWidgetReference at 0.
    /// Inserting a member therefore shifts every later value, which changes any number stored or
    /// sent for those members.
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
        WorkbookHash,
        /// <summary>
        /// Several later names differ only by case, such as function (33) and Function (65), or
        /// table (34) and Table (95). They are distinct members with distinct values, so a
        /// case-insensitive parse cannot tell them apart.
        /// </summary>
        general,
        function,
        table,
        drilldown,
        filter,
        queryData,
        excelError,
        invalidOrEmptyCell,
        invalidFunction,
        missingFunction,
        missingFunctionBulk,
        missingReport,
        circularReference,
        protectedWorkbook,
        protectedControlSheet,
        lotusCompatibility,
        duplicateNamedRanges,
        date1904,
        API,
        CircularReferences,
        Client,
        ClientError,
        ConflictingAddinsErr,
        DataSourceArchived,
        DataSourceDeleted,
        DrRangeMissingDate,
        DrillDown,
        DuplicateNamedRanges,
        DynamicRangeFetchFailed,
        ExcelFailedToCompleteTask,
        Filter,
        FilterError,
        FormulaCurrencyMissing,
        Function,
        FunctionNotExists,
        FunctionSchemaFailed,
        FunctionSyntax,
        Generic,
        GenericAPIError,
        GetGlobalFilters,
        HttpError,
        InvalidReference,
        LARGE_TABLE,
        LogOlder,
        Login,
        LotusCompatibility,
        MetricCatalog,
        MetricErrored,
        MetricNotUpToDate,
        MetricPlaceholderSlot,
        MetricProcessing,
        MetricNotDrillable,
        MissingFunction,
        MissingInId,
        MissingReport,
        NamespaceConflict,
        NestedDrFunctions,
        None,
        ONLY_INFO,
        ProtectedControlSheet,
        ProtectedWorkbook,
        Server,
        ServerError,
        Table,
        TableSizeLimit,
        UnresolvedMetric,
        UpdateAddinVersionRequired,
        WidgetError,
        WidgetFilterValuesRefreshFailed,
        WidgetListFailed,
        WidgetSchemaFailed,
        WidgetTableSchemaFailed,
        function_existence_check_failed,
        function_missing_in_file_ID
    }
}
