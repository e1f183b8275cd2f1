/*
 * Wraps a list of DataSelector schemas, serialized under the name schemas for both DataContract
 * and Json.NET, with an Empty helper.
 */
using AddinInterfaces.Interfaces;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace AddinInterfaces.Models.Filters
{
    [DataContract]
    public class DataSelectors
    {
        public DataSelectors(List<DataSelector> selectors)
        {
            // The list reference is stored as given, without a copy, and null stays null.
            Schemas = selectors; 
        }

        [DataMember(Name="schemas")]
        [JsonProperty("schemas")]
        public List<DataSelector> Schemas { get; set; }

        /// <summary>
        /// Builds a new instance on each read, so a caller can change the result without affecting
        /// others.
        /// </summary>
        public static DataSelectors Empty => new DataSelectors(new List<DataSelector>());
        
    }
}
