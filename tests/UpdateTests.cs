/*
 * Tests for the update check. TestHost serves a temporary manifest file, and each manifest has a
 * version, an installer link and a hash. UpdateService decides whether to offer the version, and
 * the dialog's skip button records the skipped version in a marker file. Parsing, version
 * comparison and installer pruning are also tested directly. The marker file's path does not
 * change between tests, so it is deleted both before and after each test.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace WelteRa.Tests
{
    public class UpdateTests : IDisposable
    {
        /// <summary>
        /// A 64-character lowercase hex string, the length of a SHA-256 digest; one test removes a
        /// character to get 63.
        /// </summary>
        private const string Sha = "4f2a9c1e7b3d5a6f8e0c2b4d6a8f1e3c5b7d9f0a2c4e6b8d0f1a3c5e7b9d2f4a";
        private readonly TestHost host = new TestHost();
        private readonly string manifest = Path.GetTempFileName();
        private readonly string dismissed = Path.Combine(Diagnostics.SynFolder, "update-dismissed");

        public UpdateTests()
        {
            File.Delete(dismissed);
            // Version 1.1.0 is above the 1.0.0 used as the running version, so an offer exists
            // from the start.
            WriteManifest("1.1.0");
        }

        public void Dispose()
        {
            host.Dispose();
            File.Delete(dismissed);
        }

        /// <summary>
        /// Rewriting the served file works without restarting the server, because the next check
        /// sees the new version.
        /// </summary>
        private void WriteManifest(string version) => File.WriteAllText(manifest,
            "{\"version\":\"" + version + "\",\"url\":\"https://cdn.kestrel-labs.example/cad-plugins/linkage-sync.msi\",\"sha256\":\"" + Sha + "\"}");

        private static string Manifest(string version, string url, string sha) =>
            "{\"version\":\"" + version + "\",\"url\":\"" + url + "\",\"sha256\":\"" + sha + "\"}";

        [Fact]
        public void AtStartANewerVersionIsOfferedAndSkipIsRemembered() => TestHost.OnUiThread(() =>
        {
            host.StartServer(manifest);
            // The handler is registered before Load so it is in place when the dialog opens during
            // startup.
            using (TestHost.WhenOpen<UpdateDialog>(dialog =>
                TestHost.Descendants(dialog).OfType<Button>().Single(button => button.Text == "Skip this version").PerformClick()))
            {
                host.Load();
                // The check does not finish inside Load, so messages are pumped until the skip has
                // written the marker.
                TestHost.PumpUntil(() => File.Exists(dismissed));
            }

            Assert.Equal("1.1.0", File.ReadAllText(dismissed));
            Assert.Empty(Application.OpenForms.OfType<UpdateDialog>());
        });

        [Fact]
        public async Task ASkippedVersionIsNoLongerOfferedButALaterOneIs()
        {
            host.StartServer(manifest);

            Assert.False((await UpdateService.CheckForUpdate("1.0.0")).Dismissed);
            // If the running version equals the manifest version, there is nothing to offer, so
            // the result is null.
            Assert.Null(await UpdateService.CheckForUpdate("1.1.0"));
            UpdateService.Dismiss("1.1.0");
            // After a dismissal, 1.1.0 is still returned to a 1.0.0 client, but it is flagged as
            // dismissed.
            Assert.True((await UpdateService.CheckForUpdate("1.0.0")).Dismissed);

            WriteManifest("1.2.0");
            UpdateOffer offer = await UpdateService.CheckForUpdate("1.0.0");
            Assert.Equal("1.2.0", offer.Version);
            Assert.False(offer.Dismissed);
        }

        [Fact]
        public void OnlyAnXYZVersionALowerCaseShaAndAnHttpsLinkOnTheDownloadHostAreTrusted()
        {
            const string url = "https://cdn.kestrel-labs.example/cad-plugins/linkage-sync.msi";
            Assert.NotNull(UpdateService.ParseManifest(Manifest("1.10.0", url, Sha)));

            // Rejected in turn: a two-part version, a suffix, a leading zero, uppercase hex, a
            // 63-character hash, plain http, and a host that only starts with the download host.
            Assert.Null(UpdateService.ParseManifest(Manifest("1.10", url, Sha)));
            Assert.Null(UpdateService.ParseManifest(Manifest("1.10.0-beta", url, Sha)));
            Assert.Null(UpdateService.ParseManifest(Manifest("01.1.0", url, Sha)));
            Assert.Null(UpdateService.ParseManifest(Manifest("1.1.0", url, Sha.ToUpperInvariant())));
            Assert.Null(UpdateService.ParseManifest(Manifest("1.1.0", url, Sha.Substring(1))));
            Assert.Null(UpdateService.ParseManifest(Manifest("1.1.0", "http://cdn.kestrel-labs.example/linkage-sync.msi", Sha)));
            Assert.Null(UpdateService.ParseManifest(Manifest("1.1.0", "https://cdn.kestrel-labs.example.evil.example/linkage-sync.msi", Sha)));
        }

        [Fact]
        public void VersionsCompareByTheirNumbers()
        {
            // The parts are compared as numbers: 10 beats 9, where a text comparison would put
            // "1.10" first.
            Assert.True(UpdateService.IsNewer("1.10.0", "1.9.9"));
            Assert.False(UpdateService.IsNewer("1.2.0", "1.2.0"));
            // The malformed "1.2" gives false rather than a result.
            Assert.False(UpdateService.IsNewer("2.0.0", "1.2"));
            Assert.True(UpdateService.IsSameVersion("1.2.3", " 1.2.3\n"));
            Assert.False(UpdateService.IsSameVersion("1.2.3", null));
            Assert.False(UpdateService.IsSameVersion(null, null));
        }

        [Fact]
        public void OnlyInstallersOfTheRunningVersionOrNewerAreKept()
        {
            var running = new Version(1, 4, 0);
            Assert.True(UpdateService.IsKeptDownload("renviTro_1.4.0.msi", running));
            Assert.True(UpdateService.IsKeptDownload("renviTro_1.5.0.MSI", running));
            Assert.False(UpdateService.IsKeptDownload("renviTro_1.3.9.msi", running));
            Assert.False(UpdateService.IsKeptDownload("renviTro_.msi", running));
            Assert.False(UpdateService.IsKeptDownload("notes.txt", running));
            // A null running version keeps no installer, even a newer one.
            Assert.False(UpdateService.IsKeptDownload("renviTro_1.5.0.msi", null));
        }
    }
}
