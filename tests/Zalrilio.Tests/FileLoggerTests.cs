/*
 * Exports the logs to a zip and checks that it holds today's log and a connection-history.txt
 * containing the added record. It then checks that an export to an unwritable path returns null,
 * and the zip is deleted afterwards.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Renmenia.Globals;
using Xunit;

namespace Zalrilio.Tests
{
    public class FileLoggerTests
    {
        [Fact]
        public void FaultReportZipHoldsTheLogsAndTheConnectionHistory()
        {
            FileLogger.Log("Test", "marker-" + Guid.NewGuid());
            ConnectionHistory.Add(new ConnectionRecord { ServerAddr = "node.test", FailReason = "Google" });
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".zip");
            try
            {
                Assert.Equal(path, FileLogger.ExportLogsToZip(path));
                using var zip = ZipFile.OpenRead(path);
                // The log entry is named by today's date in yyyy-MM-dd form, so the marker logged
                // above must land in it.
                Assert.Contains(zip.Entries, e => e.Name == DateTime.Now.ToString("yyyy-MM-dd") + ".log");
                using var history = new StreamReader(zip.Entries.Single(e => e.Name == "connection-history.txt").Open());
                Assert.Contains("node.test", history.ReadToEnd());
                // The target lies under the zip file itself, so its folder cannot exist, and the
                // export reports failure with null rather than throwing.
                Assert.Null(FileLogger.ExportLogsToZip(Path.Combine(path, "no-such-folder", "x.zip")));
            }
            finally { File.Delete(path); }
        }
    }
}
