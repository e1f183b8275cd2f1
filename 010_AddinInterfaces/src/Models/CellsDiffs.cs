/*
 * Data contracts for per-cell change history read from JSON: a coordinate together with its list
 * of differences, each holding a version id, a cell format, a value and labels. The format text
 * arrives HTML-encoded and is turned back into plain text by DoDecode.
 */
using System.Collections.Generic;
using DotNetUtils;
using SyncInterfaces;
using SyncInterfaces.Interfaces;
using System.Runtime.Serialization;

namespace AddinInterfaces.Models
{
    [DataContract]
    public class CellDiff
    {
        [DataMember(Name = "versionId")]
        public int VersionId { get; set; }
        [DataMember(Name = "cell_format")]
        public string CellFormat { get; set; }
        [DataMember(Name = "value")]
        public object Value { get; set; }
        [DataMember(Name = "date_tag_label")]
        public string DateTagLabel { get; set; }
        [DataMember(Name = "label")]
        public string Label { get; set; }
    }

    [DataContract]
    public class CellsDiffs : ISafeJsonValues
    {
        [DataMember(Name = "coordinate")]
        public string Coordinate { get; set; }
        
        [DataMember(Name = "diff_data")]
        public List<CellDiff> CellDiffs { get; set; }

        /// <summary>
        /// Decodes only CellFormat on each diff and leaves the value and labels as received;
        /// CellDiffs must be set before this is called.
        /// </summary>
        public void DoDecode()
        {
            CellDiffs.ForEach(v =>
                v.CellFormat = StringUtils.HtmlDecode(v.CellFormat)
            );
        }
    }

}
