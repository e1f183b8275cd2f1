/*
 * Models dashboards as id and name pairs for JSON. A single dashboard, or a whole list of them,
 * can HTML-decode its name after it has been read.
 */
using DotNetUtils;
using SyncInterfaces.Interfaces;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace AddinInterfaces.Models
{
    [DataContract]
    public class Dashboard : ISafeJsonValues
    {
        [DataMember(Name = "id")]
        public int Id { get; set; }

        [DataMember(Name = "name")]
        public string Name { get; set; }

        public void DoDecode()
        {
            Name = Name.HtmlDecode();
        }
    }

    public class DashboardInput
    {
        public string name { get; set; }
    }

    [DataContract]
    public class Dashboards : List<Dashboard>, ISafeJsonValues
    {
        public void DoDecode()
        {
            // Decodes each dashboard in place; an empty list does nothing.
            this.ForEach(a =>
            {
                a.DoDecode();
            });
        }
    }
}
