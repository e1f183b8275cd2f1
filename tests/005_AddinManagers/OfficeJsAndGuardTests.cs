/*
 * Tests the Office JS cache scanner, a per-session guard for the agent announcement check, and the
 * check itself. The scanner test builds a temp tree with entries matched by folder name, by title
 * and by namespace, plus one that matches nothing. The guard test steps through sign-in, a
 * repeated check, a second-flag check and a logout. The check tests run RunAsync against queued
 * desktop-app answers with an injected delay, so retries don't wait and a test can act during the
 * wait.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Electron;
using AddinManagers.Managers;
using AddinManagers.OfficeJs;
using Moq;
using Xunit;

namespace Tests.AddinManagers
{
    public class OfficeJsCacheScannerTests
    {
        static OfficeJsCacheScannerTests() => global::DotNetUtils.LogHelper.InitLogger("Tests", System.IO.Path.GetTempPath());

        [Fact]
        public void FindsTheAddinByIdTitleOrNamespace()
        {
            // Each run gets its own temp root, which the finally block deletes.
            var root = Path.Combine(Path.GetTempPath(), "wef-" + Guid.NewGuid().ToString("N"));
            try
            {
                // This entry is matched by its folder name alone; it has no properties file.
                Directory.CreateDirectory(Path.Combine(root, "a", "WA200004835_1"));
                var byTitle = Directory.CreateDirectory(Path.Combine(root, "b", "x1")).FullName;
                // Matched by title, and marked untrusted.
                File.WriteAllText(Path.Combine(byTitle, "properties.json"), "{\"title\":\"Talvezo Functions\",\"isTrusted\":false}");
                var byNamespace = Directory.CreateDirectory(Path.Combine(root, "c")).FullName;
                // Matched through the invariantNamespace key.
                File.WriteAllText(Path.Combine(byNamespace, "properties.json"), "{\"invariantNamespace\":\"dr\"}");
                var other = Directory.CreateDirectory(Path.Combine(root, "d")).FullName;
                // Neither the title nor the namespace matches, so this is the one entry left out
                // of the count of 3.
                File.WriteAllText(Path.Combine(other, "properties.json"), "{\"title\":\"Other\",\"namespace\":\"X\"}");

                var found = OfficeJsCacheScanner.Scan(root);

                Assert.Equal(3, found.Count);
                Assert.DoesNotContain(found, e => e.Path == other);
                Assert.False(found.Single(e => e.Path == byTitle).IsTrusted);
                Assert.True(OfficeJsCacheScanner.HasActiveInstall(found));
                // The untrusted title entry on its own counts as no active install.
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
            // A cache folder that doesn't exist yields an empty result rather than an error.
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
            // The first flag false gives no check; the first call with it true checks, and a
            // repeat doesn't.
            Assert.False(guard.ShouldCheck(false, false));
            Assert.True(guard.ShouldCheck(true, false));
            Assert.False(guard.ShouldCheck(true, false));
            // With the second flag true, the check runs again within the same session.
            Assert.True(guard.ShouldCheck(true, true));
            var session = guard.SessionNumber;
            // Logout moves the session number on, so the next signed-in call checks again.
            guard.Logout();
            Assert.NotEqual(session, guard.SessionNumber);
            Assert.True(guard.ShouldCheck(true, false));
        }
    }

    /// <summary>The agent announcement check, with the seen mark in the personal configuration of the backend stand-in.</summary>
    public class AgentAnnouncementCheckTests
    {
        /// <summary>
        /// Counts the open requests the desktop app received.
        /// </summary>
        private static int Opened(Hosts.DesktopApp app) => app.Read.Count(c => c.Key == "open_agent_announcement");

        // The announcement opens while the seen mark is unset, once more after a wait while the desktop app
        // answers it unavailable, and not at all once the mark is set.
        [Fact]
        public async Task OpensUntilTheDesktopAppShowsIt_AndNotOnceSeen()
        {
            using (var run = new Tests.AddinAPI.BackendRun())
            {
                var config = new PersonalConfigManager(run.App.Object);
                var app = run.DesktopApp();
                app.Choices.Enqueue("agentAnnouncementUnavailable"); // then shown, the first offer
                var waits = 0;
                // The delay counts the waits and returns at once.
                Func<TimeSpan, Task> delay = _ => { waits++; return Task.CompletedTask; };

                // The first attempt is answered unavailable, so there is one wait and a retry, and
                // the run returns true.
                Assert.True(await AgentAnnouncementCheck.RunAsync(() => true, config, run.Ctrl.ExternalAppAPI, TimeSpan.FromSeconds(5), null, delay));
                Assert.Equal(1, waits);
                // Once the seen mark is set, the run returns false and opens nothing, so the total
                // stays at two opens.
                config.AddOrUpdate("dr_addin_agent_announcement_seen", "1");
                Assert.False(await AgentAnnouncementCheck.RunAsync(() => true, config, run.Ctrl.ExternalAppAPI, TimeSpan.FromSeconds(5), null, delay));
                Assert.Equal(2, Opened(app));
            }
        }

        // A logout during the wait before a retry moves the guard's session on, which ends the check.
        [Fact]
        public async Task ALogoutDuringTheRetryWaitEndsTheCheck()
        {
            using (var run = new Tests.AddinAPI.BackendRun())
            {
                var guard = new AgentAnnouncementSessionGuard();
                Assert.True(guard.ShouldCheck(true, false));
                var session = guard.SessionNumber;
                var app = run.DesktopApp();
                app.Choices.Enqueue("agentAnnouncementUnavailable");

                Assert.True(await AgentAnnouncementCheck.RunAsync(() => true, new PersonalConfigManager(run.App.Object), run.Ctrl.ExternalAppAPI,
                    TimeSpan.FromSeconds(5), () => guard.SessionNumber == session, _ => { guard.Logout(); return Task.CompletedTask; }));
                Assert.Equal(1, Opened(app));
            }
        }
    }
}
