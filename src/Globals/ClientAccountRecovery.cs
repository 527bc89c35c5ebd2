using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Renmenia.Globals
{
    /// <summary>
    /// Sends an account-recovery request for a user who cannot sign in: the attachments go up as
    /// anonymous support uploads, then an anonymous ticket carries the contact address, the text
    /// and the file ids. Progress is reported in percent (0–95 for the uploads, 100 when accepted).
    /// </summary>
    internal static class ClientAccountRecovery
    {
        internal static async Task SendAsync(string email, string body, string[] files, string requestId, IProgress<double> progress, CancellationToken cancellation)
        {
            var ids = new JArray();
            long total = Math.Max(1, files.Sum(file => new FileInfo(file).Length)), done = 0;
            if (files.Length > 0)
                using (var transport = ClientV2Transport.Bundled())
                {
                    string route = await ClientCredentialRoute.PreferredAsync(Global.APP_API_URL, cancellation);
                    foreach (var file in files)
                    {
                        long offset = done, length = new FileInfo(file).Length;
                        var report = new Progress<double>(value => progress?.Report(Math.Min(95, (offset + value * length) / total * 95)));
                        var receipt = await transport.UploadAsync(route, file, Guid.NewGuid().ToString("N"), null, report, cancellation);
                        ids.Add((string)receipt["file_id"]);
                        done += length;
                    }
                }
            cancellation.ThrowIfCancellationRequested();
            progress?.Report(95);
            var ticket = new JObject { ["subject"] = UiText.Get("forgot_password"), ["body"] = body, ["contact_email"] = email, ["request_id"] = requestId, ["file_ids"] = ids, ["diagnostics"] = new JObject { ["app_version"] = "20.20.0", ["build_no"] = "2500" } };
            var result = await ClientV2Session.Shared.CallAsync(Global.APP_API_URL, "ticket_create", ticket, "POST", true, cancellation);
            if ((bool?)result["accepted"] != true) throw new ClientV2Failure("TICKET_RECEIPT_MISSING");
            progress?.Report(100);
        }
    }
}
