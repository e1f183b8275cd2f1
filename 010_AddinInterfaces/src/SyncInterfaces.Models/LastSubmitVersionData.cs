using System;
using System.Runtime.Serialization;

namespace SyncInterfaces.Models
{
    /// <summary>
    /// Who submitted the latest version and when (update_time in Unix seconds).
    /// </summary>
    [DataContract]
    public class LastSubmitVersionData
    {
        [DataMember(Name = "update_time")]
        public long? update_time { get; set; }

        [DataMember(Name = "user")]
        public OpenedUser User { get; set; }

        public string UpdateTimeDisplay => update_time == null
            ? ""
            : DateTimeOffset.FromUnixTimeSeconds(update_time.Value).LocalDateTime.ToString("g");
    }
}
