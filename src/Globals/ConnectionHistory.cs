/*
 * Collects the most recent connection attempts in a fixed-size, lock-guarded queue and renders
 * them as a plain-text block for a fault report. Callers fill one ConnectionRecord per attempt and
 * pass it to Add. GetReport reads the same queue under the same lock, so adding and reporting can
 * run on different threads.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Renmenia.Globals
{
    /// <summary>
    /// One connection attempt. PortOk..GoogleOk are printed as Port, xray and Google in the report.
    /// </summary>
    public class ConnectionRecord
    {
        public DateTime StartTime { get; set; }
        public string ServerName { get; set; }
        public int ServerId { get; set; }
        public string ServerAddr { get; set; }
        public int ServerPort { get; set; }
        public int LocalPort { get; set; }
        public bool RoutingEnabled { get; set; }
        public bool PortOk { get; set; }
        public bool XrayOk { get; set; }
        public bool GoogleOk { get; set; }
        public bool Succeeded { get; set; }
        public string FailReason { get; set; }
        public TimeSpan Duration { get; set; }
    }

    /// <summary>
    /// Keeps an in-memory ring-buffer of the last N connection attempts so they
    /// can be embedded in the fault report without re-reading files.
    /// </summary>
    public static class ConnectionHistory
    {
        /// <summary>
        /// Capacity of the history; when an eleventh record arrives, the oldest one is dropped.
        /// </summary>
        private const int MaxRecords = 10;
        private static readonly Queue<ConnectionRecord> _records = new Queue<ConnectionRecord>();
        private static readonly object _lock = new object();

        public static void Add(ConnectionRecord record)
        {
            lock (_lock)
            {
                _records.Enqueue(record);
                // Trims from the front of the queue, so the newest records are kept in arrival
                // order.
                while (_records.Count > MaxRecords)
                    _records.Dequeue();
            }
        }

        /// <summary>Format the stored history as a human-readable text block.</summary>
        public static string GetReport()
        {
            lock (_lock)
            {
                if (_records.Count == 0)
                    return "(no connection attempts recorded this session)\r\n";

                var sb = new StringBuilder();
                int n = 1;
                // Queue enumeration runs oldest first, so Attempt #1 is the oldest retained
                // record, not the first attempt of the session.
                foreach (var r in _records)
                {
                    sb.AppendLine(string.Format("--- Attempt #{0} ---", n++));
                    sb.AppendLine(string.Format("Time      : {0:yyyy-MM-dd HH:mm:ss}", r.StartTime));
                    sb.AppendLine(string.Format("Server    : {0} (ID={1})", r.ServerName, r.ServerId));
                    sb.AppendLine(string.Format("Addr      : {0}:{1}", r.ServerAddr, r.ServerPort));
                    sb.AppendLine(string.Format("LocalPort : {0}", r.LocalPort));
                    sb.AppendLine("Routing   : " + (r.RoutingEnabled ? "ON" : "OFF"));
                    sb.AppendLine("Steps     : Port=" + Yn(r.PortOk) + "  xray=" + Yn(r.XrayOk) + "  Google=" + Yn(r.GoogleOk));
                    // Duration is printed in seconds with one decimal, e.g. 2.34 s becomes "2.3s".
                    sb.AppendLine(string.Format("Outcome   : {0} ({1:F1}s)",
                        r.Succeeded ? "SUCCESS" : "FAILED",
                        r.Duration.TotalSeconds));
                    // A reason is printed only for failed attempts, and only when one was
                    // recorded.
                    if (!r.Succeeded && !string.IsNullOrEmpty(r.FailReason))
                        sb.AppendLine("Reason    : " + r.FailReason);
                    sb.AppendLine();
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// Mirrors MaxRecords so other code can know how many attempts the report can hold.
        /// </summary>
        public const int MaxReportCount = MaxRecords; // expose limit

        private static string Yn(bool v) { return v ? "OK" : "FAIL"; }
    }
}
