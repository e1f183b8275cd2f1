/*
 * Data contract for a template table read from JSON, with status, name, id, timestamps and fields;
 * the two DateTime properties parse their stored strings on every read, and DoDecode runs
 * HtmlDecode on the name and DoDecode on each field.
 */
using DotNetUtils;
using System;
using System.Runtime.Serialization;
using SyncInterfaces.Interfaces;

namespace AddinInterfaces.Models
{
    [DataContract]
    public class TemplateTable : ISafeJsonValues
	{
		[DataMember(Name = "status")]
        public string Status { get; set; }

		[DataMember(Name = "name")]
        public string Name { get; set; }

		[DataMember(Name = "id")]
        public int Id { get; set; }

        [DataMember(Name = "last_rescan")]
		public string LastRescanStr { get; set; }

		[DataMember(Name = "update_time")]
		public string UpdateTimeStr { get; set; }

		/// <summary>
		/// Parses with the current culture on each access, so UpdateTimeStr must hold a parseable
		/// date; LastRescan has the same need for LastRescanStr.
		/// </summary>
		public DateTime LastUpdate => DateTime.Parse(UpdateTimeStr);

		public DateTime LastRescan => DateTime.Parse(LastRescanStr);

		[DataMember(Name = "fields")]
        public TemplateFields Fields { get; set; }

        public void DoDecode()
        {
            Name = DotNetUtils.StringUtils.HtmlDecode(Name);
			Fields?.ForEach(a => a.DoDecode());
        }
    }
}
