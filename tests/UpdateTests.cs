/*
 * Exercises the plugin's update check and install against a local HTTP server. The UpdateServer
 * fixture points UpdateChecker at that server before any test runs, and it captures the log that
 * all tests read. Check starts a check, then polls until either the release callback fires or a
 * "no update" log line appears. Install runs UpdateInstaller, records each status it reports, and
 * expects it to return false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DorriVio.Update;
using Xunit;

namespace DorriVio.Tests
{
    // Serves stubs/update (the update-server stand-in) and points RALLAREN_UPDATE_URL at it.
    // UpdateChecker reads the variable on every access (OverrideUrl), so setting it here, before
    // any check starts, is enough; the self-tests never read it.
    public sealed class UpdateServer : IDisposable
    {
        /// <summary>
        /// Owned by the fixture and shared by every test in the class; it is disposed last, after
        /// the variable no longer points at it.
        /// </summary>
        private readonly StandInServer _server = new StandInServer("update");
        internal readonly LogCapture Log = new LogCapture();

        public UpdateServer()
        {
            // Uses the loopback address with the server's own port, so checks and downloads never
            // leave the machine.
            Environment.SetEnvironmentVariable(UpdateChecker.OverrideEnvVar,
                $"http://127.0.0.1:{_server.Port}/plugin/latest.json");
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable(UpdateChecker.OverrideEnvVar, null);
            Log.Dispose();
            _server.Dispose();
        }
    }

    public class UpdateTests : IClassFixture<UpdateServer>
    {
        private const string ProjectVersion = "0.1.0";
        private readonly UpdateServer _server;

        public UpdateTests(UpdateServer server)
        {
            _server = server;
            // xUnit builds a new UpdateTests for each test but shares the fixture, so clearing
            // here means a test's log lookups see only its own messages.
            _server.Log.Clear();
        }

        // Runs UpdateChecker.BeginCheck and waits for its verdict: the release handed to the
        // callback, or the reason the checker logs for "no update".
        private async Task<(LatestRelease release, string noUpdate)> Check(string installed)
        {
            var found = new TaskCompletionSource<LatestRelease>();
            // TrySetResult keeps a repeated callback from throwing once the task is already
            // complete.
            UpdateChecker.BeginCheck(installed, r => found.TrySetResult(r));
            var deadline = DateTime.UtcNow.AddSeconds(20);
            // Polls every 50 ms for up to 20 s. The callback is checked before the log, so a
            // release wins if both are present; if neither appears in time, the test fails with
            // TimeoutException.
            while (DateTime.UtcNow < deadline)
            {
                if (found.Task.IsCompleted)
                {
                    return (found.Task.Result, null);
                }
                // Matches on the prefix; the full message returned carries the reason, such as
                // "(already up to date)".
                string none = _server.Log.Messages("DorriVio: update check: no update").FirstOrDefault();
                if (none != null)
                {
                    return (null, none);
                }
                await Task.Delay(50);
            }
            throw new TimeoutException("update check gave no verdict");
        }

        private async Task<List<string>> Install(LatestRelease release)
        {
            var statuses = new List<string>();
            bool ok = await UpdateInstaller.BeginInstall(release, UpdateChecker.BaseOrigin,
                s => { lock (statuses) statuses.Add(s); });
            Assert.False(ok);
            return statuses;
        }

        [Fact]
        public async Task OlderInstallGetsTheRelease()
        {
            var (release, none) = await Check(ProjectVersion);
            Assert.Null(none);
            Assert.Equal("0.2.0", release.Version);
            Assert.Equal("Stand-in release for tests; the real update server can't be had here.", release.Notes);
        }

        [Fact]
        public async Task SameVersionGetsNone()
        {
            // Installing the released version itself must produce no callback, only the logged
            // reason.
            var (release, none) = await Check("0.2.0");
            Assert.Null(release);
            Assert.Equal("DorriVio: update check: no update (already up to date)", none);
        }

        [Fact]
        public async Task InstallPassesChecksThenLaunchFailsAndCleansUp()
        {
            var (release, _) = await Check(ProjectVersion);
            string path = Path.Combine(UpdateInstaller.TempFolder, release.File);

            var statuses = await Install(release);

            // Reaching "Waiting for administrator approval" shows that size and hash both passed,
            // so the failure came at launch.
            Assert.Equal(new[] { "Downloading 0 %", "Downloading 100 %",
                "Waiting for administrator approval", UpdateInstaller.StatusFailed }, statuses);
            Assert.Empty(_server.Log.Messages("DorriVio: update download rejected"));
            Assert.Single(_server.Log.Messages("DorriVio: update failed: "));
            Assert.False(File.Exists(path));
        }

        [Fact]
        public async Task HashMismatchIsRefusedBeforeLaunchAndDeleted()
        {
            var (good, _) = await Check(ProjectVersion);
            // Only the expected hash changes, so the size still matches and rejection depends on
            // the hash check alone.
            var bad = new LatestRelease(good.Version, good.File, good.Url,
                new string('0', 64), good.Size, good.Notes);
            string path = Path.Combine(UpdateInstaller.TempFolder, bad.File);

            var statuses = await Install(bad);

            // There is no approval status here because the mismatch is caught before any launch
            // attempt.
            Assert.Equal(new[] { "Downloading 0 %", "Downloading 100 %", UpdateInstaller.StatusFailed }, statuses);
            Assert.Single(_server.Log.Messages("DorriVio: update download rejected (size or SHA-256 mismatch)"));
            Assert.False(File.Exists(path));
        }
    }
}
