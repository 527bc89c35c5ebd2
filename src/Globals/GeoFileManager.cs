/*
 * Keeps the two GEO data files used for routing in a per-user application data folder. On first
 * use, the static constructor installs copies embedded in the assembly, checking each against a
 * SHA-256 digest from an embedded manifest, unless the installed files are already at least as
 * new. DownloadIfNeeded later fetches both files over HTTPS when they are missing, undersized or
 * older than the update interval. Both paths write a temporary file and then replace the target.
 * GeoFilesReady, which the routing toggle depends on, checks only existence and a minimum size.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;

namespace Renmenia.Globals
{
    /// <summary>
    /// Manages GEO data files (geoip.dat, geosite.dat) required by Xray routing.
    /// Files are stored in %APPDATA%\Zalrilio\, installed from the bundled copies and
    /// downloaded from the v2ray-rules-dat GitHub repository when missing or outdated.
    /// </summary>
    public static class GeoFileManager
    {
        private const string GEOIP_URL = "https://github.com/Loyalsoldier/v2ray-rules-dat/releases/latest/download/geoip.dat";
        private const string GEOSITE_URL = "https://github.com/Loyalsoldier/v2ray-rules-dat/releases/latest/download/geosite.dat";
        /// <summary>
        /// 100 * 1024 = 102,400 bytes; the readiness checks and both install paths reject anything
        /// smaller.
        /// </summary>
        private const long MIN_FILE_SIZE = 100 * 1024; // 100 KB — anything smaller is corrupt
        private const int UPDATE_INTERVAL_DAYS = 30;

        private static readonly string _geoDirectory;

        static GeoFileManager()
        {
            _geoDirectory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Zalrilio");
            // Install errors are logged and swallowed inside the call, so they do not make the
            // type initializer fail.
            InstallBundledFiles();
        }

        public static string GeoDirectory { get { return _geoDirectory; } }

        private static string GeoIpPath { get { return Path.Combine(_geoDirectory, "geoip.dat"); } }
        private static string GeositePath { get { return Path.Combine(_geoDirectory, "geosite.dat"); } }

        /// <summary>True when both GEO files exist and are large enough to contain the expected data.</summary>
        public static bool GeoFilesReady
        {
            get { return IsValidFile(GeoIpPath) && IsValidFile(GeositePath); }
        }

        /// <summary>
        /// Returns true when GEO files are ready and local routing can be enabled.
        /// The actual enabled state is persisted by RoutingModeSettings.
        /// </summary>
        public static bool ShouldShowRoutingToggle
        {
            get { return GeoFilesReady; }
        }

        /// <summary>True when either file is missing or older than UPDATE_INTERVAL_DAYS.</summary>
        public static bool NeedsUpdate
        {
            get
            {
                // Age is taken from the write time of geoip.dat alone, compared against local
                // time; e.g. a file written 31 days ago returns true.
                if (!GeoFilesReady) return true;
                DateTime lastWrite = File.GetLastWriteTime(GeoIpPath);
                return (DateTime.Now - lastWrite).TotalDays > UPDATE_INTERVAL_DAYS;
            }
        }

        /// <summary>
        /// Downloads geo files if they are missing or outdated.
        /// </summary>
        public static void DownloadIfNeeded()
        {
            try
            {
                if (!Directory.Exists(_geoDirectory))
                {
                    Directory.CreateDirectory(_geoDirectory);
                    FileLogger.Log("Geo", "Created geo directory: " + _geoDirectory);
                }

                FileLogger.Log("Geo", string.Format("DownloadIfNeeded: dir={0}, ready={1}, needsUpdate={2}",
                    _geoDirectory, GeoFilesReady, NeedsUpdate));

                if (!NeedsUpdate)
                {
                    FileLogger.Log("Geo", "Geo files are current; skip download.");
                    return;
                }

                // The files download one after another; if geosite fails after geoip succeeded,
                // geoip stays updated and the catch below logs the error.
                DownloadFile(GEOIP_URL, GeoIpPath);
                DownloadFile(GEOSITE_URL, GeositePath);

                FileLogger.Log("Geo", string.Format("Geo download complete: geoip={0} bytes, geosite={1} bytes",
                    new FileInfo(GeoIpPath).Length, new FileInfo(GeositePath).Length));
            }
            catch (Exception ex)
            {
                Console.WriteLine("GeoFileManager download error: " + ex.Message);
                FileLogger.Error("Geo", "DownloadIfNeeded failed", ex);
            }
        }

        // ── Private ──────────────────────────────────────────────────────────

        private static void InstallBundledFiles()
        {
            try
            {
                Directory.CreateDirectory(_geoDirectory);
                var asm = typeof(GeoFileManager).Assembly;
                JObject manifest;
                using (var stream = asm.GetManifestResourceStream("Zalrilio.Geo.manifest.json"))
                using (var reader = new StreamReader(stream))
                    manifest = JObject.Parse(reader.ReadToEnd());
                // The manifest revision is a Unix timestamp in seconds and also serves as the
                // bundle's modification time.
                var revision = (long)manifest["revision"];
                var bundledModified = DateTimeOffset.FromUnixTimeSeconds(revision).UtcDateTime;
                var revisionPath = Path.Combine(_geoDirectory, "bundled-geo-revision.txt");
                // A missing or unparsable revision file counts as revision 0.
                long.TryParse(File.Exists(revisionPath) ? File.ReadAllText(revisionPath) : "0", out var installed);
                bool filesReady = IsValidFile(GeoIpPath) && IsValidFile(GeositePath);
                // Install is skipped when valid files exist and either the recorded revision is at
                // least the bundled one or both files were written at or after the bundle time.
                // E.g. a recorded 5 against a bundled 7, with older files, reinstalls.
                if (filesReady && (installed >= revision || (File.GetLastWriteTimeUtc(GeoIpPath) >= bundledModified && File.GetLastWriteTimeUtc(GeositePath) >= bundledModified))) return;
                var verified = new Dictionary<string, byte[]>();
                // Every embedded file is read and checked before any is written, so one digest or
                // size mismatch aborts the whole install and keeps the existing files.
                foreach (JObject file in manifest["files"]) {
                    var name = (string)file["name"];
                    using (var stream = asm.GetManifestResourceStream("Zalrilio.Geo." + name))
                    using (var buffer = new MemoryStream()) {
                        stream.CopyTo(buffer); var data = buffer.ToArray();
                        string digest;
                        // The digest is "sha256:" followed by lowercase hex without separators, to
                        // match the manifest's format.
                        using (var sha = SHA256.Create()) digest = "sha256:" + BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
                        if (data.Length < MIN_FILE_SIZE || digest != (string)file["digest"]) throw new IOException("Bundled GEO digest mismatch: " + name);
                        verified.Add(name, data);
                    }
                }
                // Each file's write time is set to the bundle time, so later runs pass the
                // timestamp test above and the age check in NeedsUpdate counts from the bundle.
                foreach (var item in verified) { var dest = Path.Combine(_geoDirectory, item.Key); var temp = dest + ".bundle.tmp"; File.WriteAllBytes(temp, item.Value); ReplaceFile(temp, dest); File.SetLastWriteTimeUtc(dest, bundledModified); }
                // The revision is recorded only after all files were replaced.
                File.WriteAllText(revisionPath, revision.ToString(CultureInfo.InvariantCulture));
                FileLogger.Log("Geo", "Installed verified bundled GEO revision=" + revision);
            }
            catch (Exception ex) { FileLogger.Error("Geo", "Bundled GEO install failed; retaining existing files", ex); }
        }

        private static void ReplaceFile(string temp, string dest)
        {
            // File.Replace needs an existing destination, so a first install moves the temp file
            // instead; no backup is kept.
            if (File.Exists(dest)) File.Replace(temp, dest, null);
            else File.Move(temp, dest);
        }

        private static void DownloadFile(string url, string destPath)
        {
            string tempPath = destPath + ".tmp";
            try
            {
                FileLogger.Log("Geo", "Downloading " + Path.GetFileName(destPath));

                using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(90) })
                {
                    // Blocks on the async download, with a 90-second timeout.
                    byte[] data = client.GetByteArrayAsync(url).GetAwaiter().GetResult();

                    // The size check happens before writing, so a short response never reaches the
                    // destination.
                    if (data.Length < MIN_FILE_SIZE)
                        throw new IOException("Downloaded GEO file too small");

                    File.WriteAllBytes(tempPath, data);
                }

                ReplaceFile(tempPath, destPath);
                FileLogger.Log("Geo", "Updated " + Path.GetFileName(destPath));
            }
            finally
            {
                // After a successful replace the temp file is gone; this removes only leftovers
                // from a failed write or replace.
                if (File.Exists(tempPath))
                    File.Delete(tempPath);
            }
        }

        private static bool IsValidFile(string path)
        {
            if (!File.Exists(path)) return false;
            var fi = new FileInfo(path);
            return fi.Length >= MIN_FILE_SIZE;
        }
    }
}
