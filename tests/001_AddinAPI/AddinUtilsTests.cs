using System;
using System.IO;
using AddinAPI;
using Moq;
using SyncInterfaces.Interfaces;
using Xunit;

namespace Tests.AddinAPI
{
    [Collection("AddinUtils.AppContext")]
    public class AddinUtilsTests : IDisposable
    {
        readonly string _dir = Path.Combine(Path.GetTempPath(), "addinutils-" + Guid.NewGuid().ToString("N"));

        static AddinUtilsTests() => global::DotNetUtils.LogHelper.InitLogger("AddinAPITests", Path.GetTempPath());

        public AddinUtilsTests()
        {
            Directory.CreateDirectory(_dir);
            var app = new Mock<IAppContext>();
            app.SetupGet(a => a.AppStoragePath).Returns(_dir);
            AddinUtils.AppContext = app.Object;
        }

        public void Dispose() => Directory.Delete(_dir, true);

        [Fact]
        public void GetLocalConfig_MissingFileGivesCurrentDefaultsAndWritesNothing()
        {
            var conf = AddinUtils.GetLocalConfig();

            Assert.Equal(1, conf.SchemaVersion);
            Assert.True(conf.AllowRestRequestCompression);
            Assert.False(File.Exists(AddinUtils.AddinLocalConfigurationFile));
        }

        [Fact]
        public void GetLocalConfig_BadJsonGivesDefaultsAndLeavesTheFile()
        {
            File.WriteAllText(AddinUtils.AddinLocalConfigurationFile, "{\"AllowRestRequestCompression\": fal");

            var conf = AddinUtils.GetLocalConfig();

            Assert.Equal(1, conf.SchemaVersion);
            Assert.Equal("{\"AllowRestRequestCompression\": fal", File.ReadAllText(AddinUtils.AddinLocalConfigurationFile));
        }

        [Fact]
        public void GetLocalConfig_OlderFileIsMigratedAndWrittenBack()
        {
            File.WriteAllText(AddinUtils.AddinLocalConfigurationFile, "{\"AllowRestRequestCompression\": false}");

            var conf = AddinUtils.GetLocalConfig();

            Assert.False(conf.AllowRestRequestCompression);
            Assert.Contains("\"schemaVersion\":1", File.ReadAllText(AddinUtils.AddinLocalConfigurationFile).Replace(" ", ""));
        }
    }
}
