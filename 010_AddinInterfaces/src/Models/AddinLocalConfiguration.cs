using System.Collections.Generic;
using System.Linq;
using SyncInterfaces.Models;

namespace AddinInterfaces.Models
{
    public class ConfigLanguage
    {
        public string CultureName { get; set; }

        public string Name { get; set; }
    }

    public class DrillDownApiConfiguration
    {
        public int PollingIntervalInSeconds { get; set; } = 1;
        public int TryCount { get; set; } = 60;
    }

    public class AddinLocalConfiguration
    {
        /// <summary>
        /// Compression defaults to on when the value is absent from stored configuration.
        /// </summary>
        public bool AllowRestRequestCompression { get; set; } = true;
        /// <summary>Log every COM add-in of Excel at start (a local diagnostic switch).</summary>
        public bool PrintAllAddins { get; set; }

        public string OneDriveEndPointUri { get; set; } = string.Empty;
        public string OneDriveLocalRootDir { get; set; } = string.Empty;

        public ConfigLanguage Language { get; set; }

        /// <summary>How a drill-down waits for its result: seconds between polls and how many polls.</summary>
        public DrillDownApiConfiguration DrillDownApi { get; set; } = new DrillDownApiConfiguration();

        public List<UserInfo> UserInfos { get; set; } = new List<UserInfo>();

        /// <summary>
        /// The layout version of the stored file; files written before it was kept read as 0.
        /// </summary>
        public int SchemaVersion { get; set; }

        /// <summary>
        /// Brings an older file up to the current layout; true when something changed and the file should be written again.
        /// </summary>
        public bool MigrateToCurrentSchema()
        {
            if (SchemaVersion >= 1)
                return false;
            SchemaVersion = 1;
            return true;
        }
        /// <summary>
        /// A constant hash keeps equal instances in the same bucket, at the cost of putting all
        /// instances in one bucket.
        /// </summary>
        public override int GetHashCode()
        {
            return 0;
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }


            var other = obj as AddinLocalConfiguration;

            
            // Compares the stored settings field by field.
            return other != null
                && AllowRestRequestCompression == other.AllowRestRequestCompression
                && OneDriveEndPointUri == other.OneDriveEndPointUri
                && OneDriveLocalRootDir == other.OneDriveLocalRootDir
                && (Language == other.Language
                    || (Language != null && other.Language != null
                        && Language.CultureName == other.Language.CultureName
                        && Language.Name == other.Language.Name))
                && (UserInfos == other.UserInfos
                    || (UserInfos != null && other.UserInfos != null
                        && UserInfos.SequenceEqual(other.UserInfos)));
        }
    }
    public static class AddinLocalConfigurationExtensions
    {
        /// <summary>
        /// True only for a named user already present in UserInfos whose first-login flag is set; a
        /// blank name, null list or unknown user gives false.
        /// </summary>
        public static bool IsFirstTimeLoggedInUser(this AddinLocalConfiguration usersInfo, string userName)
        {
            if (string.IsNullOrWhiteSpace(userName))
            {
                return false;
            }

            var userInfo = usersInfo.UserInfos?.FirstOrDefault(info => info.Name == userName);
            return userInfo != null && userInfo.IsFirstAddinLogin;
        }
    }
}
