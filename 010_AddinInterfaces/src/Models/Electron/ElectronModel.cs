using System.Collections.Generic;
using System.Runtime.Serialization;

namespace AddinInterfaces.Models.Electron
{
    [DataContract]
    public class ElectronModel
    {
        /// <summary>
        /// This value identifies the sender to the desktop window. Only members marked DataMember
        /// are serialized, under the names given.
        /// </summary>
        [DataMember(Name = "from")]
        public string From { get; set; } = "addin";

        public ElectronModel() { }

        /// <summary>The analytics session of the flow the window belongs to.</summary>
        [DataMember(Name = "flowSessionId")]
        public string FlowSessionId { get; set; }

        public ElectronModel(string guid)
        {
            CommandGuid = guid;
        }

        /// <summary>
        /// VersionId is taken from serverData only when serverData is not null.
        /// </summary>
        public ElectronModel(string guid, ManagedFileServerData serverData)
        {
            CommandGuid = guid;
            if (serverData != null)
            {
                VersionId = serverData.DocumentVersionId;
            }
        }

        public static ElectronModel CreateDefault()
        {
            return new ElectronModel();
        }

        /// <summary>
        /// The setter is private, but DataContract serialization still sets the value on
        /// deserialization.
        /// </summary>
        [DataMember(Name = "addinGuid")]
        public string CommandGuid { get; private set; }

        [DataMember(Name = "filePath")]
        public string FilePath { get; set; }

        [DataMember(Name = "versionId")]
        public int? VersionId { get; set; }
    }

    [DataContract]
    public class ManageFunctionsModel : ElectronModel
    {
        public ManageFunctionsModel(string guid) : base(guid) { }

        [DataMember(Name = "usedFunctions")]
        public List<int> UsedFunctions { get; set; }

        [DataMember(Name = "functionId")]
        public int? FunctionId { get; set; }
    }

    [DataContract]
    public class ManageTablesModel : ElectronModel
    {
        public ManageTablesModel(string guid) : base(guid) { }

        [DataMember(Name = "usedTables")]
        public List<int> UsedTables { get; set; }

        [DataMember(Name = "tableId")]
        public int? TableId { get; set; }

        [DataMember(Name = "globalFilters")]
        public object GlobalFilters { get; set; }

        [DataMember(Name = "hasDateTagTableFilter")]
        public bool HasDateTagTableFilter { get; set; }

        /// <summary>The date picker's date (unix time) the table's date frame filters count from; null when the file has none.</summary>
        [DataMember(Name = "frameDateFilterReferenceDate")]
        public long? FrameDateFilterReferenceDate { get; set; }
    }

    [DataContract]
    public class ManageDynamicRange : ElectronModel
    {
        public ManageDynamicRange(string guid) : base(guid) { }
        public long? ReferenceDate { get; set; }

        [DataMember(Name = "dynamicRangeName")]
        public string DynamicRangeName { get; set; }

        [DataMember(Name = "tableId")]
        public int? TableId { get; set; }

        [DataMember(Name = "templateId")]
        public int? TemplateId { get; set; }

        [DataMember(Name = "numberOfColumns")]
        public int ColNumber { get; set; }

    }

    /// <summary>
    /// This class has no DataContract attribute, so the DataMember attributes declared here are not
    /// applied.
    /// </summary>
    public class DrillDownGraphical : ElectronModel
    {
        public DrillDownGraphical(string guid) : base(guid) { }

        [DataMember(Name = "page_title")]
        public string PageTitle { get; set; }

        [DataMember(Name = "page_edit_title")]
        public string PageEditTitle { get; set; }

        [DataMember(Name = "template_id")]
        public int TemplateId { get; set; }

        [DataMember(Name = "widgetFilters")]
        public object WidgetFilters { get; set; }

        [DataMember(Name = "dimensionFilters")]
        public object DimensionFilters { get; set; }

        [DataMember(Name = "globalFilters")]
        public object GlobalFilters { get; set; }

        [DataMember(Name = "report_id")]
        public int WidgetId { get; set; }
    }

    public class LiveGraph : ElectronModel
    {
        public LiveGraph(string guid) : base(guid) { }

        [DataMember(Name = "page_title")]
        public string PageTitle { get; set; }
        
        [DataMember(Name = "page_edit_title")]
        public string PageEditTitle { get; set; }

        [DataMember(Name = "globalFilters")]
        public object GlobalFilters { get; set; }

        [DataMember(Name = "widgetId")]
        public int WidgetId { get; set; }
    }

    public class VersionOrGuidModel : ElectronModel
    {
        /// <summary>
        /// A location-based document sends its file path. Any other document sends its version id.
        /// When serverData is null, neither is sent.
        /// </summary>
        public VersionOrGuidModel(string guid, ManagedFileServerData serverData) : base(guid)
        {
            if (serverData!=null)
            {
                if (serverData.IsDocumentLocationBased)
                {
                    FilePath = serverData.FilePath;
                }
                else
                {
                    VersionId = serverData.DocumentVersionId;
                }
            }
        }
    }

    [DataContract]
    public class HistoryModel : VersionOrGuidModel
    {
        /// <summary>
        /// serverData is used here without a null check, although the base constructor accepts
        /// null.
        /// </summary>
        public HistoryModel(string guid, ManagedFileServerData serverData) : base(guid, serverData)
        {
            if (!serverData.IsDocumentLocationBased)
            {
                DocumentId = serverData.DocumentId;
            }
        }

        [DataMember(Name = "documentId")]
        public int? DocumentId { get; set; }
    }

    [DataContract]
    public class DataMapperModel : ElectronModel
    {
        public DataMapperModel(string guid, ManagedFileServerData serverData) : base(guid, serverData)
        {
            // The version id is set unconditionally, even though the base constructor has already
            // set it.
            DocumentId = serverData.DocumentId;
            VersionId = serverData.DocumentVersionId;
            FileBoxName = serverData.FileBoxName;
        }

        [DataMember(Name = "documentId")]
        public int DocumentId { get; set; }

        [DataMember(Name = "fileBoxName")]
        public string FileBoxName { get; set; }
    }

    [DataContract]
    public class CreateEditFunctionModel : ElectronModel
    {
        public CreateEditFunctionModel(string guid, ManagedFileServerData serverData) : base(guid, serverData) { }

        [DataMember(Name = "isEdit")]
        public bool IsEdit { get; set; }

        [DataMember(Name = "functionId")]
        public int FunctionId { get; set; }
    }

    [DataContract]
    public class CreateWidgetModel : ElectronModel
    {
        public CreateWidgetModel(string guid, ManagedFileServerData serverData) : base(guid, serverData) { }
        public CreateWidgetModel(string guid) : base(guid) { }

        [DataMember(Name = "isEdit")]
        public bool IsEdit { get; set; }

        [DataMember(Name = "widgetIds")]
        public List<int> WidgetIds { get; set; }
    }

    [DataContract]
    public class GlobalFiltersModel : ElectronModel
    {
        public GlobalFiltersModel(string guid, ManagedFileServerData serverData) : base(guid, serverData) { }

        [DataMember(Name = "filterIds")]
        public List<int> FilterIds { get; set; }

        [DataMember(Name = "templateIds")]
        public List<int> TemplateIds { get; set; }
    }

    [DataContract]
    public class FileInfoModel : VersionOrGuidModel
    {
        public FileInfoModel(string guid, ManagedFileServerData serverData) : base(guid, serverData)
        {
            if (!serverData.IsDocumentLocationBased)
            {
                IsLatestVersion = serverData.IsLatestVersion;
            }
        }

        [DataMember(Name = "isLatestVersion")]
        public bool IsLatestVersion { get; set; }
    }

    [DataContract]
    public class NameVersionModel : VersionOrGuidModel
    {
        public NameVersionModel(string guid, ManagedFileServerData serverData) : base(guid, serverData)
        {
            if (!serverData.IsDocumentLocationBased)
            {
                IsLatestVersion = serverData.IsLatestVersion;
            }
        }

        [DataMember(Name = "isLatestVersion")]
        public bool IsLatestVersion { get; set; }
    }

    [DataContract]
    public class CoordinateModel : ElectronModel
    {
        public CoordinateModel(string guid, ManagedFileServerData serverData) : base(guid, serverData) { }

        [DataMember(Name = "coordinate")]
        public ElectronCoordinate Coordinate { get; set; }
    }

    [DataContract]
    public class CreateKPIModel : VersionOrGuidModel
    {
        public CreateKPIModel(string guid, ManagedFileServerData serverData) : base(guid, serverData) { }

        [DataMember(Name = "coordinate")]
        public ElectronCoordinate Coordinate { get; set; }
    }

    [DataContract]
    public class ElectronLogicalIdModel : VersionOrGuidModel
    {
        public ElectronLogicalIdModel(string guid, ManagedFileServerData serverData) : base(guid, serverData)
        {
            // This overrides any version id the base constructor set, so the version id sent is
            // always 1.
            VersionId = 1;
        }

        [DataMember(Name = "logicalId")]
        public string LogicalId { get; set; }
    }

    [DataContract]
    public class ElectronCoordinate
    {
        [DataMember(Name = "sheetName")]
        public string SheetName { get; set; }

        [DataMember(Name = "sheetIndex")]
        public int SheetIndex { get; set; }

        /// <summary>
        /// The backing field carries the data member, so serialization bypasses the setter.
        /// Deserialized ranges keep any "$" signs they contain.
        /// </summary>
        [DataMember(Name = "range")]
        private string _range;

        public string Range
        {
            get { return _range; }
            // Removes absolute-reference markers, so "$A$1:$B$2" becomes "A1:B2". A null value
            // throws here.
            set { _range = value.Replace("$", ""); }
        }
    }

    [DataContract]
    public class ConnectFileModel : ElectronModel
    {
        public ConnectFileModel(string guid) : base(guid) { }
    }
    
    [DataContract]
    public class DataExplorerModel : ElectronModel
    {
        /// <summary>
        /// Only the copy-table flag is set here. All other fields are left for the caller to fill
        /// in.
        /// </summary>
        public DataExplorerModel(string guid, bool copyTableButton) : base(guid)
        {
            CopyTableButton = copyTableButton;
        }
        
        [DataMember(Name = "function_id")]
        public int? FunctionId { get; set; }
        
        [DataMember(Name = "function_aliases")]
        public FunctionAliases FunctionAliases { get; set; }
        
        [DataMember(Name = "params")]
        public FunctionParams Params { get; set; }
        
        [DataMember(Name = "global_filters")]
        public object GlobalFiltersList { get; set; }
        
        [DataMember(Name = "function_filters")]
        public object FunctionFilters { get; set; }
        
        [DataMember(Name = "cols")]
        public List<string> Cols { get; set; }
        
        [DataMember(Name = "rows")]
        public List<string> Rows { get; set; }
        
        [DataMember(Name = "separator")]
        public string Separator { get; set; }
        
        [DataMember(Name = "copyTableButton")]
        public bool CopyTableButton { get; set; }
    }
}
