using System;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace WelteRa
{
    /// <summary>An add-in update on offer.</summary>
    sealed class UpdateOffer
    {
        public UpdateOffer(string version, string url, string sha256, bool dismissed)
        {
            Version = version;
            Url = url;
            Sha256 = sha256;
            Dismissed = dismissed;
        }

        /// <summary>The version on offer.</summary>
        public string Version { get; }

        /// <summary>Where the installer is downloaded from and shown to the user.</summary>
        public string Url { get; }

        /// <summary>The installer's SHA-256, in lower case hex.</summary>
        public string Sha256 { get; }

        /// <summary>Whether the user already chose Skip this version.</summary>
        public bool Dismissed { get; }
    }

    /// <summary>
    /// Finds and downloads add-in updates from the manifest on the CDN.
    /// </summary>
    static class UpdateService
    {
        // SYN_UPDATE_MANIFEST_URL, read once, points the check at another manifest
        internal static readonly string ManifestUrl = Environment.GetEnvironmentVariable("SYN_UPDATE_MANIFEST_URL")
            ?? "https://cdn.kestrel-labs.example/cad-plugins/update-info.json";

        // Only this host may hold the installer pointer: an installer can be signed as a particular build even when it is the wrong one.
        const string DownloadHost = "cdn.kestrel-labs.example";

        /// <summary>X.Y.Z with no letters and no parts missing, a leading + or any other trailing text.</summary>
        const string VersionPattern = @"\A(0|[1-9][0-9]*)\.(0|[1-9][0-9]*)\.(0|[1-9][0-9]*)\z";

        const string DownloadPrefix = "renviTro_";
        const string DownloadExtension = ".msi";

        static readonly string DismissedPath = Path.Combine(Diagnostics.SynFolder, "update-dismissed");
        static readonly string UpdatesFolder = Path.Combine(Diagnostics.SynFolder, "updates");

        static readonly HttpClient client = CreateClient();

        static HttpClient CreateClient()
        {
            // One shared client for the process, so connections are reused across checks and
            // downloads.
            return new HttpClient {
                DefaultRequestHeaders = { UserAgent = { new ProductInfoHeaderValue("renviTro", LinkageSyncSwAddIn.Version) } }
            };
        }

        /// <summary>
        /// Checks for an update. Null when there is none or the check could not complete.
        ///
        /// <para>
        /// Awaited with ConfigureAwait(false) because nothing here touches SOLIDWORKS.
        /// </para>
        /// </summary>
        /// <param name="currentVersion">The running add-in version.</param>
        public static async Task<UpdateOffer> CheckForUpdate(string currentVersion)
        {
            try
            {
                EnsureTls12();

                Manifest manifest = ParseManifest(await client.GetStringAsync(ManifestUrl).ConfigureAwait(false));
                // The manifest must be strictly newer; an equal or older version, or one either
                // side cannot parse, offers nothing.
                if (manifest == null || !IsNewer(manifest.Version, currentVersion))
                {
                    return null;
                }

                // Dismissed is still returned rather than null, so the caller decides whether a
                // skipped version is shown.
                return new UpdateOffer(manifest.Version, manifest.Url, manifest.Sha256,
                    dismissed: IsSameVersion(manifest.Version, ReadDismissed()));
            }
            catch (Exception ex)
            {
                SyncLog.Write("Could not check for an add-in update", ex);
                return null;
            }
        }

        /// <summary>
        /// Downloads the installer, checks its hash and signature, and returns its path.
        /// </summary>
        /// <param name="offer">The version to install.</param>
        public static async Task<string> DownloadInstaller(UpdateOffer offer)
        {
            EnsureTls12();

            byte[] bytes = await client.GetByteArrayAsync(offer.Url).ConfigureAwait(false);

            string digest = UpdateTrust.Sha256Hex(bytes);
            // A mismatch throws before anything is written to disk, so an unverified file never
            // gets a name in the updates folder.
            if (digest != offer.Sha256)
            {
                throw new UpdateTrustException("The installer's SHA-256 is " + digest + ", not " + offer.Sha256);
            }

            // Created on each download because DeleteOldDownloads or the user may have removed it.
            Directory.CreateDirectory(UpdatesFolder);

            // One name per version, so a repeated download overwrites the earlier file.
            string path = DownloadPath(offer.Version);
            // The file must be on disk before VerifySignature, which checks a path, not bytes; a
            // file that then fails the check is left behind and removed later by
            // DeleteOldDownloads only if it is older than the running version.
            File.WriteAllBytes(path, bytes);

            // A listed URL can still carry the wrong installer, so the signature is checked too.
            UpdateTrust.VerifySignature(path);
            return path;
        }

        /// <summary>
        /// Deletes downloaded installers that are older than the running version, and any other files in the updates folder.
        /// </summary>
        public static void DeleteOldDownloads(string runningVersion)
        {
            try
            {
                if (!Directory.Exists(UpdatesFolder))
                {
                    return;
                }

                // An unparseable running version gives null, and IsKeptDownload then deletes every
                // file in the folder.
                Version running = ParseVersion(runningVersion);

                foreach (string file in Directory.GetFiles(UpdatesFolder))
                {
                    if (IsKeptDownload(Path.GetFileName(file), running))
                    {
                        continue;
                    }

                    try
                    {
                        // One locked or undeletable file is logged and skipped so the rest are
                        // still cleaned up.
                        File.Delete(file);
                    }
                    catch (Exception ex)
                    {
                        SyncLog.Write("Could not delete " + Path.GetFileName(file) + " from the updates folder", ex);
                    }
                }
            }
            catch (Exception ex)
            {
                SyncLog.Write("Could not clean up the updates folder", ex);
            }
        }

        static string DownloadPath(string version)
        {
            return Path.Combine(UpdatesFolder, DownloadPrefix + version + DownloadExtension);
        }

        /// <summary>Whether a downloaded installer is still needed by the version that is running.</summary>
        internal static bool IsKeptDownload(string fileName, Version running)
        {
            if (running == null ||
                !fileName.StartsWith(DownloadPrefix, StringComparison.Ordinal) ||
                !fileName.EndsWith(DownloadExtension, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // For "renviTro_1.4.0.msi" this takes "1.4.0"; a prefix and extension with nothing
            // between give an empty string, which fails to parse and the file is deleted.
            Version version = ParseVersion(fileName.Substring(DownloadPrefix.Length,
                fileName.Length - DownloadPrefix.Length - DownloadExtension.Length));

            // Installers for the running version and newer are kept, so an offered update stays
            // cached; for running 1.4.0, 1.4.0 and 1.5.0 are kept and 1.3.9 is deleted.
            return version != null && version >= running;
        }

        /// <summary>Records that a version was skipped, so this add-in stops asking about it. Later versions are still offered.</summary>
        public static void Dismiss(string version)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(DismissedPath));
                // Only the latest skipped version is stored; skipping another version overwrites
                // it.
                File.WriteAllText(DismissedPath, version);
            }
            catch (Exception ex)
            {
                SyncLog.Write("Could not save " + version + " as the skipped update version", ex);
            }
        }

        internal static string ReadDismissed()
        {
            try
            {
                // Trimmed so a trailing newline added by hand still compares equal.
                return File.Exists(DismissedPath) ? File.ReadAllText(DismissedPath).Trim() : null;
            }
            catch (Exception ex)
            {
                SyncLog.Write("Could not read the skipped update version", ex);
                return null;
            }
        }

        static void EnsureTls12()
        {
            // Or-ed in rather than assigned, so protocols that are already enabled stay on.
            System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;
        }

        internal sealed class Manifest
        {
            [JsonProperty("version")]
            public string Version { get; set; }

            [JsonProperty("url")]
            public string Url { get; set; }

            [JsonProperty("sha256")]
            public string Sha256 { get; set; }
        }

        /// <summary>
        /// A trusted manifest, or null. It needs an X.Y.Z version, a lower case hex SHA-256 and an https link
        /// on the download host. A pointer we cannot trust is ignored, the same as one we cannot read.</summary>
        /// <param name="json">The manifest text.</param>
        internal static Manifest ParseManifest(string json)
        {
            Manifest manifest = JsonConvert.DeserializeObject<Manifest>(json);
            // Any missing or malformed field rejects the whole manifest; the regex rules out forms
            // int parsing would accept, and ParseVersion still rejects fields that overflow an
            // int.
            if (manifest?.Version == null ||
                !Regex.IsMatch(manifest.Version, VersionPattern, RegexOptions.CultureInvariant) ||
                ParseVersion(manifest.Version) == null ||
                manifest.Sha256 == null ||
                !Regex.IsMatch(manifest.Sha256, "\\A[0-9a-f]{64}\\z", RegexOptions.CultureInvariant) ||
                !IsAllowedDownloadUrl(manifest.Url))
            {
                SyncLog.Write("The update manifest needs an X.Y.Z version, a SHA-256 and an https link on " +
                    DownloadHost + ", so it was ignored");
                return null;
            }

            return manifest;
        }

        /// <summary>Whether a download link is https on the download host.</summary>
        internal static bool IsAllowedDownloadUrl(string url)
        {
            Uri uri;
            // Host comparison is exact; Uri lower-cases the host, so a differently cased host
            // still matches, but a subdomain or another port's host name does not.
            return Uri.TryCreate(url, UriKind.Absolute, out uri) &&
                uri.Scheme == Uri.UriSchemeHttps &&
                uri.Host == DownloadHost;
        }

        internal static bool IsNewer(string latest, string current)
        {
            Version latestVersion = ParseVersion(latest);
            Version currentVersion = ParseVersion(current);
            return latestVersion != null && currentVersion != null && latestVersion > currentVersion;
        }

        internal static bool IsSameVersion(string a, string b)
        {
            Version first = ParseVersion(a);
            // Equals on a null second version is false, so nothing counts as the same as a missing
            // or unreadable one.
            return first != null && first.Equals(ParseVersion(b));
        }

        /// <summary>Exactly three dotted fields, since versions with different field counts compare unevenly: 1.2.3.4 is newer than 1.2.3.</summary>
        static Version ParseVersion(string text)
        {
            // Null text gives null, so callers can pass a missing dismissed record or version
            // unchecked.
            string[] parts = text?.Trim().Split('.');
            if (parts == null || parts.Length != 3)
            {
                return null;
            }

            int[] fields = new int[3];
            for (int i = 0; i < 3; i++)
            {
                // NumberStyles.None rejects signs, spaces and separators inside a field, so "1.
                // 2.3" and "+1.2.3" give null; a field past int.MaxValue also gives null.
                if (!int.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out fields[i]))
                {
                    return null;
                }
            }

            return new Version(fields[0], fields[1], fields[2]);
        }
    }
}
