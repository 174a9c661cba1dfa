/*
 * Checks for and installs program updates. GetConfiguredUrl reads a manifest address from a
 * per-machine JSON file, and SetConfiguredUrl writes it. CheckAsync fetches that manifest over
 * HTTP or from a local path and compares its latestVersion with a caller-supplied version. The
 * manifest's Server or Client entry is what DownloadAndApplyAsync takes: it fetches the exe,
 * checks its SHA-256 against the manifest, runs it elevated and returns its exit code. No state is
 * shared between calls apart from the config file on disk.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace GalveVik.Protocol
{
    /// <summary>
    /// Manifest served by the update server. Extra properties are ignored on read.
    /// </summary>
    public sealed class UpdateManifest
    {
        /// <summary>
        /// A manifest without this field keeps "0.0.0", which parses and is never newer than any
        /// current version, because IsNewer uses a strict comparison.
        /// </summary>
        [JsonPropertyName("latestVersion")] public string LatestVersion { get; set; } = "0.0.0";
        [JsonPropertyName("releaseDate")]   public string ReleaseDate   { get; set; } = "";
        [JsonPropertyName("releaseNotes")]  public string ReleaseNotes  { get; set; } = "";
        /// <summary>
        /// Null when the manifest omits the entry; passing that null to DownloadAndApplyAsync
        /// throws ArgumentNullException.
        /// </summary>
        [JsonPropertyName("server")]        public UpdateBinary? Server { get; set; }
        [JsonPropertyName("client")]        public UpdateBinary? Client { get; set; }
    }

    public sealed class UpdateBinary
    {
        [JsonPropertyName("url")]       public string Url      { get; set; } = "";
        /// <summary>
        /// Compared after lowercasing and removing colons and spaces, so "AB:CD" matches a computed
        /// "abcd".
        /// </summary>
        [JsonPropertyName("sha256")]    public string Sha256   { get; set; } = "";
        [JsonPropertyName("sizeBytes")] public long   SizeBytes { get; set; }
    }

    /// <summary>
    /// Status check + download + verify + apply orchestration. UI shells (Server WPF,
    /// Client WPF) call this from a button — no auto-launch, the user always
    /// confirms before the upgrade exe runs.
    /// </summary>
    public static class UpdateChecker
    {
        /// <summary>
        /// Where the per-machine update URL is stored.
        /// </summary>
        public static readonly string ConfigPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "GalveVik", "update-config.json");

        public sealed class CheckResult
        {
            public required UpdateManifest Manifest      { get; init; }
            public required Version        CurrentVersion { get; init; }
            public required Version        LatestVersion  { get; init; }
            /// <summary>
            /// Compares numerically, not as text: latest 1.10.0 against current 1.9.0 is newer. A
            /// missing build field counts as lower, so 1.2.0 is newer than 1.2.
            /// </summary>
            public bool IsNewer => LatestVersion > CurrentVersion;
        }

        /// <summary>
        /// Returns null when the file is missing, holds invalid JSON or lacks manifestUrl. Read and
        /// parse errors are swallowed here too, so callers only ever see a string or null.
        /// </summary>
        public static string? GetConfiguredUrl()
        {
            try
            {
                if (!File.Exists(ConfigPath)) return null;
                using var doc = JsonDocument.Parse(File.ReadAllText(ConfigPath));
                if (doc.RootElement.TryGetProperty("manifestUrl", out var val))
                    return val.GetString();
            }
            catch { }
            return null;
        }

        public static void SetConfiguredUrl(string url)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)!);
            // Backslashes are doubled before quotes are escaped. In the reverse order, the
            // backslash added in front of each quote would itself be doubled.
            string json = $"{{\n  \"manifestUrl\": \"{url.Replace("\\", "\\\\").Replace("\"", "\\\"")}\"\n}}\n";
            File.WriteAllText(ConfigPath, json);
        }

        public static async Task<CheckResult> CheckAsync(string manifestUrl, Version currentVersion, CancellationToken cancel = default)
        {
            if (string.IsNullOrWhiteSpace(manifestUrl))
                throw new ArgumentException("manifest url required", nameof(manifestUrl));

            string raw;
            // file:// URLs (or raw paths) read off disk — useful for offline tests.
            if (manifestUrl.StartsWith("file:", StringComparison.OrdinalIgnoreCase) ||
                manifestUrl.StartsWith("\\\\") || (manifestUrl.Length >= 2 && manifestUrl[1] == ':'))
            {
                var path = manifestUrl.StartsWith("file:", StringComparison.OrdinalIgnoreCase)
                    ? new Uri(manifestUrl).LocalPath
                    : manifestUrl;
                raw = await File.ReadAllTextAsync(path, cancel).ConfigureAwait(false);
            }
            else
            {
                // A fresh client per call; the 10-second timeout bounds the whole request.
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
                raw = await http.GetStringAsync(manifestUrl, cancel).ConfigureAwait(false);
            }

            // A JSON literal null deserializes to null, hence the throw.
            var manifest = JsonSerializer.Deserialize<UpdateManifest>(raw, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
            }) ?? throw new InvalidDataException("manifest deserialization returned null");

            // Version.TryParse needs at least major.minor, so a latestVersion of "2" throws here
            // rather than comparing as 2.0.
            if (!Version.TryParse(manifest.LatestVersion, out var latest))
                throw new InvalidDataException($"latestVersion not parseable: '{manifest.LatestVersion}'");

            return new CheckResult
            {
                Manifest = manifest,
                CurrentVersion = currentVersion,
                LatestVersion = latest,
            };
        }

        /// <summary>
        /// Download the upgrade exe referenced by the supplied <see cref="UpdateBinary"/>,
        /// sha256-verify it, and launch the upgrade with admin elevation. The exe is
        /// expected to be a self-replacing installer; this method waits for it to exit
        /// and returns its exit code.
        /// </summary>
        public static async Task<int> DownloadAndApplyAsync(UpdateBinary binary, IProgress<long>? progress = null, CancellationToken cancel = default)
        {
            if (binary is null) throw new ArgumentNullException(nameof(binary));
            if (string.IsNullOrWhiteSpace(binary.Url)) throw new ArgumentException("binary.Url empty");
            // Both checks run before anything is fetched, so a manifest entry without a hash never
            // downloads.
            if (string.IsNullOrWhiteSpace(binary.Sha256)) throw new ArgumentException("binary.Sha256 empty (refuse unsigned download)");

            // The GUID keeps concurrent calls apart. The finally block deletes this path on both
            // success and failure.
            string temp = Path.Combine(Path.GetTempPath(), $"galvevik-upgrade-{Guid.NewGuid():N}.exe");

            try {
                byte[] blob;
                if (binary.Url.StartsWith("file:", StringComparison.OrdinalIgnoreCase) ||
                    binary.Url.StartsWith("\\\\") || (binary.Url.Length >= 2 && binary.Url[1] == ':'))
                {
                    var path = binary.Url.StartsWith("file:", StringComparison.OrdinalIgnoreCase) ? new Uri(binary.Url).LocalPath : binary.Url;
                    blob = await File.ReadAllBytesAsync(path, cancel).ConfigureAwait(false);
                    // Local files report progress once, with the full length.
                    progress?.Report(blob.Length);
                }
                else
                {
                    using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
                    // ResponseHeadersRead lets the body stream in 64 KiB reads, each reporting the
                    // running byte total. The whole file is still held in memory for hashing.
                    using var resp = await http.GetAsync(binary.Url, HttpCompletionOption.ResponseHeadersRead, cancel).ConfigureAwait(false);
                    resp.EnsureSuccessStatusCode();
                    using var src = await resp.Content.ReadAsStreamAsync(cancel).ConfigureAwait(false);
                    using var ms  = new MemoryStream();

                    var buf   = new byte[65536];
                    long total = 0;
                    int n;
                    while ((n = await src.ReadAsync(buf.AsMemory(0, buf.Length), cancel).ConfigureAwait(false)) > 0)
                    {
                        ms.Write(buf, 0, n);
                        total += n;
                        progress?.Report(total);
                    }
                    blob = ms.ToArray();
                }

                // The hash is checked before anything is written, so mismatched bytes never reach
                // the temp file. The message shows at most 16 hex characters of each hash.
                string actual   = Convert.ToHexString(SHA256.HashData(blob)).ToLowerInvariant();
                string expected = binary.Sha256.ToLowerInvariant().Replace(":", "").Replace(" ", "");
                if (!string.Equals(actual, expected, StringComparison.Ordinal))
                    throw new InvalidDataException($"sha256 mismatch — refusing to install. expected={expected[..Math.Min(16, expected.Length)]}... got={actual[..16]}...");

                await File.WriteAllBytesAsync(temp, blob, cancel).ConfigureAwait(false);

                // Self-replacing exe runs with --upgrade + --quiet. Admin elevation
                // prompt will appear; that's expected (the upgrade kills+replaces)
                // and unavoidable for installs under ProgramData.
                var psi = new ProcessStartInfo(temp, "--quiet --upgrade")
                {
                    UseShellExecute = true,
                    Verb            = "runas",
                };
                // runas with shell execute requests elevation. WaitForExit blocks this thread
                // until the installer ends.
                using var proc = Process.Start(psi) ?? throw new InvalidOperationException("Process.Start returned null");
                proc.WaitForExit();
                return proc.ExitCode;
            }
            finally
            {
                // A failed delete is ignored so that it cannot replace the exit code or the
                // original exception.
                try { File.Delete(temp); } catch { }
            }
        }

        /// <summary>
        /// Read the current app's assembly version, falling back to 0.0.0 if it is unavailable.
        /// </summary>
        public static Version GetCurrentVersion()
        {
            // The entry assembly can be null in some hosts, so this library's own assembly is used
            // instead. A missing version yields 0.0.0.
            var asm = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
            return asm?.GetName().Version ?? new Version(0, 0, 0);
        }
    }
}
