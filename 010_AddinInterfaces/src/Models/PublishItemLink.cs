/*
 * Holds the id of the widget a publish link refers to, read from the JSON key widget_id.
 */
using DotNetUtils;
using Newtonsoft.Json;
using SyncInterfaces.Interfaces;
using SyncInterfaces.Models;
using System.Runtime.Serialization;

namespace AddinInterfaces.Models
{
    [DataContract]
    public class PublishItemLink
    {
        [DataMember(Name = "widget_id")]
        public int WidgetId { get; set; }
    }
}
