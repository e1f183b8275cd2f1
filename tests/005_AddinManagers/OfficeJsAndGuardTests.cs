using System;
using System.IO;
using System.Linq;
using AddinManagers.Managers;
using AddinManagers.OfficeJs;
using Xunit;

namespace Tests.AddinManagers
{
    public class OfficeJsCacheScannerTests
    {
        static OfficeJsCacheScannerTests() => global::DotNetUtils.LogHelper.InitLogger("Tests", System.IO.Path.GetTempPath());

        [Fact]
        public void FindsTheAddinByIdTitleOrNamespace()
        {
            var root = Path.Combine(Path.GetTempPath(), "wef-" + Guid.NewGuid().ToString("N"));
            try
            {
                Directory.CreateDirectory(Path.Combine(root, "a", "WA200004835_1"));
                var byTitle = Directory.CreateDirectory(Path.Combine(root, "b", "x1")).FullName;
                File.WriteAllText(Path.Combine(byTitle, "properties.json"), "{\"title\":\"Talvezo Functions\",\"isTrusted\":false}");
                var byNamespace = Directory.CreateDirectory(Path.Combine(root, "c")).FullName;
                File.WriteAllText(Path.Combine(byNamespace, "properties.json"), "{\"invariantNamespace\":\"dr\"}");
                var other = Directory.CreateDirectory(Path.Combine(root, "d")).FullName;
                File.WriteAllText(Path.Combine(other, "properties.json"), "{\"title\":\"Other\",\"namespace\":\"X\"}");

                var found = OfficeJsCacheScanner.Scan(root);

                Assert.Equal(3, found.Count);
                Assert.DoesNotContain(found, e => e.Path == other);
                Assert.False(found.Single(e => e.Path == byTitle).IsTrusted);
                Assert.True(OfficeJsCacheScanner.HasActiveInstall(found));
                Assert.False(OfficeJsCacheScanner.HasActiveInstall(found.Where(e => e.Path == byTitle)));
            }
            finally
            {
                Directory.Delete(root, true);
            }
        }

        [Fact]
        public void MissingCacheFolderIsAFreshMachine()
        {
            Assert.Empty(OfficeJsCacheScanner.Scan(Path.Combine(Path.GetTempPath(), "none-" + Guid.NewGuid().ToString("N"))));
        }
    }

    public class AgentAnnouncementSessionGuardTests
    {
        static AgentAnnouncementSessionGuardTests() => global::DotNetUtils.LogHelper.InitLogger("Tests", System.IO.Path.GetTempPath());

        [Fact]
        public void ChecksOncePerSignInAndAgainAfterLogoutOrUserSwitch()
        {
            var guard = new AgentAnnouncementSessionGuard();
            Assert.False(guard.ShouldCheck(false, false));
            Assert.True(guard.ShouldCheck(true, false));
            Assert.False(guard.ShouldCheck(true, false));
            Assert.True(guard.ShouldCheck(true, true));
            var session = guard.SessionNumber;
            guard.Logout();
            Assert.NotEqual(session, guard.SessionNumber);
            Assert.True(guard.ShouldCheck(true, false));
        }
    }
}
