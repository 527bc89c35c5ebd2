/*
 * Appends timestamped lines to one file per local date and, on demand, packs those files and the
 * connection history report into a zip. Both paths take the same lock, so this class never appends
 * a line while an export is reading the files.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace Renmenia.Globals
{
    /// <summary>Writes one log file a day under the user's local application data.</summary>
    public static class FileLogger
    {
        private static readonly object Sync = new object();

        public static string LogDirectory { get; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zalrilio", "Logs");

        public static void Log(string category, string message) => Write("INFO", category, message);

        public static void Error(string category, string message, Exception ex) =>
            Write("ERROR", category, ex == null ? message : message + Environment.NewLine + ex);

        private static void Write(string level, string category, string message)
        {
            // File-system and permission errors are swallowed, so a failed write never reaches the
            // caller and that line is lost.
            try
            {
                lock (Sync)
                {
                    Directory.CreateDirectory(LogDirectory);
                    // A new file starts when the local date changes. Each line holds the time to
                    // the millisecond, the level and the category.
                    File.AppendAllText(Path.Combine(LogDirectory, DateTime.Now.ToString("yyyy-MM-dd") + ".log"),
                        $"{DateTime.Now:HH:mm:ss.fff} [{level}] [{category}] {message}{Environment.NewLine}");
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        /// <summary>Packs every log file into a zip at <paramref name="zipPath"/>; returns the path, or null on failure.</summary>
        public static string ExportLogsToZip(string zipPath)
        {
            try
            {
                lock (Sync)
                {
                    // An existing zip at the path is deleted first, because opening in Create mode
                    // fails when the file already exists.
                    if (File.Exists(zipPath)) File.Delete(zipPath);
                    using var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create);
                    // Files are added in name order, which is date order for these names. With no
                    // log folder the zip holds only the history entry.
                    foreach (var file in Directory.Exists(LogDirectory) ? Directory.GetFiles(LogDirectory, "*.log").OrderBy(f => f) : Enumerable.Empty<string>())
                        zip.CreateEntryFromFile(file, Path.GetFileName(file));
                    using (var writer = new StreamWriter(zip.CreateEntry("connection-history.txt").Open())) writer.Write(ConnectionHistory.GetReport());
                }
                return zipPath;
            }
            catch (Exception ex)
            {
                Error("Logger", "ExportLogsToZip failed", ex);
                return null;
            }
        }
    }
}
