/*
 * Holds a downloaded file's local path, read from the JSON key image. Adds checks that a download,
 * or an image-and-text reply, is usable.
 */
using System.IO;
using System.Runtime.Serialization;
using DotNetUtils;

namespace AddinInterfaces.Models
{
    [DataContract]
    public class DownloadedFileData
    {
        [DataMember(Name = "image")]
        public string Path { get; set; }
    }

    public static class DownloadedFileDataHelper
    {
        public static bool IsValid(this DownloadedFileData data)
        {
            // Valid only when the path is not blank and the file exists on disk at the moment of
            // the call.
            return data != null && StringUtils.IsNullOrWhiteSpace(data.Path) == false && File.Exists(data.Path);
        }

        /// <summary>
        /// Valid when the server gave an image or an insight text.
        /// </summary>
        public static bool IsValid(this ImageAndInsightTextModel data)
        {
            return data != null && (data.Image?.Length > 0 || data.Text != null);
        }
    }
}
