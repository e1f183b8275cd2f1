/*
 * Describes the newest release record read from JSON, with its path, update stamp, version text
 * and release type, and turns the version text into a comparable System.Version on demand.
 */
using System;
using System.Runtime.Serialization;
using SyncInterfaces.Interfaces;

namespace AddinInterfaces.Models
{
    [DataContract]
    public class LatestRelease : ISafeJsonValues
    {
        [DataMember(Name = "path")]
        public string Path { get; set; }

        [DataMember(Name = "updated")]
        public long Updated { get; set; }

        [DataMember(Name = "version")]
        public string Version { get; set; }

        [DataMember(Name = "type")]
        public string VersionType { get; set; }

        private System.Version _parsedVersion = null;

        /// <summary>
        /// Parsed on first read and cached, so later changes to Version are not seen. Text
        /// System.Version cannot parse, such as "1", throws here.
        /// </summary>
        public System.Version ParsedVersion
        {
            get
            {
                if (_parsedVersion == null && Version != null)
                {
                    _parsedVersion = new System.Version(Version);
                }

                return _parsedVersion;
            }
        }

        public void DoDecode()
        {
        }
    }

}
