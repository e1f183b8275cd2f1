/*
 * Models a message an external app sends about a user action: context ids, command and action, the
 * document and function concerned, tags, data rows and a date picker's reply. ContextId prefers
 * the file box id over the plain id. Init must be called after reading, to parse the tag and
 * tag-config JSON texts into objects. A parse failure is logged and leaves that field as it was.
 * Val describes one value field, whose reported type depends on its aggregator.
 */
using DotNetUtils;
using SyncInterfaces.Interfaces;
using SyncInterfaces.Models;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace AddinInterfaces.Models
{
    [DataContract]

    public class WidgetExternalInfo
    {
        public WidgetExternalInfo()
        {

        }

        /// <summary>
        /// Creates a message bound to a file box; any positive fileBoxId then takes precedence in
        /// ContextId.
        /// </summary>
        public WidgetExternalInfo(int fileBoxId)
        {
            __FileBoxId = fileBoxId;
        }

        /// <summary>
        /// Example: fileBoxId 3 with id 9 gives 3; fileBoxId 0 with id 9 gives 9.
        /// </summary>
        public int ContextId
        {
            get
            {
                if (__FileBoxId > 0)
                    return __FileBoxId;

                return __Id;
            }
        }

        /// <summary>
        /// Command has no DataMember, so it is set by code rather than read from JSON.
        /// </summary>
        public string Command { get; set; }


        [DataMember(Name = "fileBoxId")]
        public int __FileBoxId { get; set; }

        [DataMember(Name = "id")]
        public int __Id { get; set; }

        [DataMember(Name = "name")]
        public string FunctionName { get; set; }

        [DataMember(Name = "document_name")]
        public string DocumentName { get; set; }

        [DataMember(Name = "path")]
        public string Path { get; set; }

        [DataMember(Name = "tags_str")]
        public string TagsStr { get; set; }

        [DataMember(Name = "tags_config_str")]
        public string TagsConfigStr { get; set; }

        [DataMember(Name = "versions_ids")]
        public List<int> VersionsIds { get; set; }

        [DataMember(Name = "action")]
        public string Action { get; set; }

        [DataMember(Name = "tags")]
        public TagsValues Tags { get; set; }

        /// <summary>
        /// Not read from JSON directly; Init fills it from TagsConfigStr.
        /// </summary>
        public TagConfs TagsConfig { get; set; }

        [DataMember(Name = "parent")]
        public int? Parent { get; set; }

        [DataMember(Name = "function_list")]
        public List<List<string>> FunctionsList { get; set; }

        [DataMember(Name = "function")]
        public WidgetSchema Function { get; set; }

        [DataMember(Name = "data")]
        public List<ExportElectronTableDataList> Data { get; set; }

        /// <summary>The date picker's reply: the format chosen for the date.</summary>
        [DataMember(Name = "format")]
        public string Format { get; set; }

        /// <summary>The date picker's reply: the title given to the date.</summary>
        [DataMember(Name = "title")]
        public string Title { get; set; }

        /// <summary>The date picker's reply: the date chosen, as a Unix timestamp (empty or 0 when none).</summary>
        [DataMember(Name = "currentDate")]
        public string CurrentDate { get; set; }

        /// <summary>The date picker's reply: whether the date is also to be placed in the document.</summary>
        [DataMember(Name = "addDatePickerToExcel")]
        public bool AddDatePickerToExcel { get; set; }

        public bool IsClosed()
        {
            // True when the user closed the web client or the desktop app quit, compared
            // case-insensitively.
            return StringUtils.CmpNoCase(Action, "webClientClosed_byUser") || StringUtils.CmpNoCase(Action, "desktopApp_quit");
        }

        public void Init()
        {
            try
            {
                // Blank text leaves Tags untouched, so a value that was already set survives Init.
                if (StringUtils.IsNullOrWhiteSpace(TagsStr) == false)
                {
                    Tags = Utils.DeserializeJSON<TagsValues>(TagsStr);
                }
            }
            catch (Exception ex)
            {
                // The error is logged rather than thrown, so a bad tag text does not stop the tag
                // config below from being parsed.
                ex.LogExceptionError("Error parsing tags");
            }

            try
            {
                if (StringUtils.IsNullOrWhiteSpace(TagsConfigStr) == false)
                {
                    TagsConfig = Utils.DeserializeJSON<TagConfs>(TagsConfigStr);
                }
            }
            catch (Exception ex)
            {
                ex.LogExceptionError("Error parsing tags config");
            }
        }
    }

    [DataContract]
    public class ExportElectronTableDataList : List<Object>
    {
    }

    [DataContract]
    public class Val : ISafeJsonValues
    {
        public Val() { }

        /// <summary>
        /// Field also starts as the name, so UniqueId falls back to the name read as a number when
        /// the id is 0.
        /// </summary>
        public Val(int id, string name, string dataType)
        {
            Id = id;
            Name = name;
            Field = name;
            __Type = dataType;
        }

        /// <summary>
        /// Example: Id 5 gives 5 whatever Field holds; Id 0 gives Field converted by ToIntOrZero.
        /// </summary>
        public int UniqueId
        {
            get
            {
                if (Id > 0)
                    return Id;

                return Field.ToIntOrZero();
            }
        }

        [DataMember(Name = "id")]
        public int Id { get; set; }

        [DataMember(Name = "field")]
        public string Field { get; set; }

        [DataMember(Name = "name")]
        public string Name { get; set; }


        [DataMember(Name = "type")]
        public string __Type { get; set; }

        [DataMember(Name = "aggregator")]
        public string Aggregator { get; set; }

        /// <summary>
        /// The aggregator decides the type: COUNT_UNIQUE gives Integer, and any other non-blank
        /// aggregator except UNIQUE_VALUES gives Float. No aggregator, or UNIQUE_VALUES, keeps the
        /// raw type. Both names are matched case-sensitively. Example: raw type Text with
        /// aggregator SUM reports Float.
        /// </summary>
        public string Type
        {
            get
            {
                if ("COUNT_UNIQUE" == Aggregator)
                    return Models.Types.INTEGER_TYPE;

                if (StringUtils.IsNullOrWhiteSpace(Aggregator) == false && Aggregator != "UNIQUE_VALUES")
                    return Models.Types.FLOAT_TYPE;


                return __Type;
            }
        }
        /// <summary>
        /// Not a data member; it is set by code.
        /// </summary>
        public int DataTableColumnIndex { get; set; }

        [DataMember(Name = "parent_id")]
        public int ParentId { get; set; }

        public void DoDecode()
        {
            // Decodes HTML entities in the texts after they are read from JSON.
            Field = Field.HtmlDecode();
            Name = Name.HtmlDecode();
            Aggregator = Aggregator.HtmlDecode();
        }
    }
}
