/*
 * Describes a widget as published: its ids, names, sheet, dashboard and source file, each read
 * from JSON keys. LoadFileResult pairs a load's success flag with its HTTP result. ImageDPI pairs
 * an id with a dots-per-inch value.
 */
using DotNetUtils;
using Newtonsoft.Json;
using SyncInterfaces.Interfaces;
using SyncInterfaces.Models;
using System;
using System.Runtime.Serialization;

namespace AddinInterfaces.Models
{
    [DataContract]
    public class PublishItemWidget
    {
        [DataMember(Name = "id")]
        public int Id { get; set; }

        /// <summary>
        /// Filled from the JSON key name, not from widget_name.
        /// </summary>
        [DataMember(Name = "name")]
        public string NameRangeName { get; set; }

        [DataMember(Name = "widget_name")]
        public string WidgetName { get; set; }

        [DataMember(Name = "sheet_name")]
        public string SheetName { get; set; }

        /// <summary>
        /// Nullable, so a widget on no dashboard keeps null instead of 0.
        /// </summary>
        [DataMember(Name = "dashboard_id")]
        public int? DashBoardId { get; set; }

        [DataMember(Name = "type")]
        public string Type { get; set; }

        /// <summary>
        /// Filled from widget_id, which is kept apart from Id, filled from id.
        /// </summary>
        [DataMember(Name = "widget_id")]
        public int WidgetIdRet { get; set; }

        [DataMember(Name = "dashboard_name")]
        public string DashboardName { get; set; }

        /// <summary>The workbook's file name the widget was published from.</summary>
        [DataMember(Name = "source_file")]
        public string SourceFile { get; set; }
    }

    public class LoadFileResult
    {
        public bool Success { get; set; }
        public MultiParamResultHttp HttpResult { get; set; }
    }

    public class ImageDPI
    {
        [DataMember(Name = "id")]
        public int Id { get; set; }

        [DataMember(Name = "dpi")]
        public int DPI { get; set; }
    }
}
