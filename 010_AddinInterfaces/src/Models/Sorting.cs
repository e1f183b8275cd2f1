/*
 * Describes how values are sorted. The type text comes from JSON and SortType maps it to an enum.
 * An optional custom order of values can be HTML-decoded and trimmed to fields that still exist.
 */
using DotNetUtils;
using Newtonsoft.Json;
using SyncInterfaces.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace AddinInterfaces.Models
{
    [DataContract]
    public class Sorting : ISafeJsonValues
    {
        public enum SortingType { smallestToLargest, largestToSmallest, dateString, custom}
        /// <summary>
        /// Matching is case-insensitive, and empty or unknown type text falls back to
        /// smallestToLargest. Example: "datestring" gives dateString.
        /// </summary>
        public SortingType SortType
        {
            get
            {
                if (this.Type.IsNullOrEmpty())
                    return SortingType.smallestToLargest;

                if (this.Type.CmpNoCase("largestToSmallest"))
                    return SortingType.largestToSmallest;

                if (this.Type.CmpNoCase("DateString"))
                    return SortingType.dateString;

                if (this.Type.CmpNoCase("CustomOrder"))
                    return SortingType.custom;

                return SortingType.smallestToLargest;
            }
        }
        [DataMember(Name = "type")]
        public string Type { get; set; }

        
        [DataMember(Name = "values")]
        public List<string> Values { get; set; }

        public void DoDecode()
        {
            Values = Values?.Select(s => s.HtmlDecode()).ToList();
        }

        public void FilterNonExisting(List<String> fields)
        {
            // Intersect keeps the order of Values but drops duplicates and any value not found in
            // fields.
            if (!Values.IsNullOrEmpty())
                Values = Values.Intersect(fields).ToList();
        }
    }
}
