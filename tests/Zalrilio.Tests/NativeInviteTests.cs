/*
 * Tests the native invite pieces: the encrypted pending store, the parsers for summary, history
 * and QR replies, the HTTP client and the session that pages through history. Plain swaps the
 * protection for a reversible wrapper. Server records each request and body and returns a set
 * status and reply, so tests can inspect what the client sent and feed it any answer. Client
 * builds a client for account 42 with a fixed clock, so retry times can be checked exactly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Renmenia.Globals.AccountSharing;
using Renmenia.Globals.NativeInvite;
using Xunit;

namespace Zalrilio.Tests
{
    public class NativeInviteTests
    {
        /// <summary>
        /// Protect appends the entropy, and Unprotect strips it only when the same entropy ends the
        /// data, throwing InvalidDataException otherwise. A read with different entropy therefore
        /// fails.
        /// </summary>
        private sealed class Plain : ISharingProtection
        {
            public byte[] Protect(byte[] plain, byte[] entropy) => plain.Concat(entropy).ToArray();
            public byte[] Unprotect(byte[] cipher, byte[] entropy) =>
                cipher.Skip(cipher.Length - entropy.Length).SequenceEqual(entropy) ? cipher.Take(cipher.Length - entropy.Length).ToArray() : throw new InvalidDataException();
        }

        private sealed class Server : HttpMessageHandler
        {
            /// <summary>
            /// Each entry keeps the request and its body read as a string, because the body is read
            /// inside SendAsync.
            /// </summary>
            internal readonly List<(HttpRequestMessage Request, string Body)> Seen = new List<(HttpRequestMessage, string)>();
            internal HttpStatusCode Status = HttpStatusCode.OK;
            internal string Reply;
            protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellation)
            {
                Seen.Add((request, await request.Content.ReadAsStringAsync()));
                return new HttpResponseMessage(Status) { Content = new StringContent(Reply, Encoding.UTF8, "application/json") };
            }
        }

        /// <summary>
        /// Builds a reply that InviteSummary.Parse accepts for account 42, and tests change one
        /// field to see it rejected. referred_days is given as a string while referrer_days is a
        /// number.
        /// </summary>
        private static JObject Summary(string account = "42", string plan = "monthly") => new JObject
        {
            ["account_id"] = account, ["language"] = "en", ["code"] = "Alpha_1", ["url"] = "https://invite.example/Alpha_1",
            ["share_text"] = "Join me", ["terms"] = "Terms", ["can_change"] = true, ["changed"] = false,
            ["rewards"] = new JArray(new JObject { ["plan"] = plan, ["referrer_days"] = 7, ["referred_days"] = "3" })
        };

        /// <summary>
        /// Each call gives a fresh folder under the temp path, so stores never share files.
        /// </summary>
        private static string Folder() => Path.Combine(Path.GetTempPath(), "invite-" + Guid.NewGuid().ToString("N"));

        [Fact]
        public void JournalKeepsPendingChangeAndRetireStateUnderVersionedWrites()
        {
            // A new store reads as version 0.
            var store = new NativeInvitePendingStore("42", "alice", Folder(), new Plain());
            Assert.Equal(0, store.Read().Version);
            var operation = new InviteOperation("Alpha_1", "Beta_2", Guid.NewGuid().ToString("D"));
            // Writing at expected version 0 moves the journal to version 1 and keeps the operation
            // and the retire flag. The returned value carries that version for the next write.
            var written = store.Write(operation, true, 0, 5000);
            var read = store.Read();
            Assert.Equal(1, read.Version);
            Assert.True(read.RetireSharing);
            Assert.Equal(new[] { "Alpha_1", "Beta_2", operation.RequestId }, new[] { read.Pending.ExpectedCode, read.Pending.NewCode, read.Pending.RequestId });
            // A stale version is refused, and the retry time never moves back.
            Assert.Equal("storage_error", Assert.Throws<InviteFailure>(() => store.Write(null, false, 0, 0)).Code);
            // At the current version 1 the write succeeds and clears both the pending change and
            // the flag. The retry time stays 5000 because 400 is earlier.
            var retired = store.Write(null, false, written.Version, 400);
            read = store.Read();
            Assert.Equal(2, read.Version);
            Assert.Null(read.Pending);
            Assert.False(read.RetireSharing);
            Assert.Equal(5000, read.RetryAt);
            Assert.Equal(retired.RetryAt, read.RetryAt);
        }

        [Fact]
        public void SummaryCacheRoundTripsOnlyForTheSameProofAndLanguage()
        {
            var store = new NativeInvitePendingStore("42", "alice", Folder(), new Plain());
            var summary = InviteSummary.Parse(Summary(), "42");
            // The summary is saved under a proof and a language, and reading with another proof or
            // another language returns null.
            store.SaveSummary(summary, "secret".ToCharArray(), "en");
            Assert.True(JToken.DeepEquals(summary.Json(), store.ReadSummary("secret".ToCharArray(), "en").Json()));
            Assert.Null(store.ReadSummary("other".ToCharArray(), "en"));
            Assert.Null(store.ReadSummary("secret".ToCharArray(), "fr"));
            store.RemoveSummary("secret".ToCharArray(), "en");
            Assert.Null(store.ReadSummary("secret".ToCharArray(), "en"));
        }

        [Theory]
        [InlineData("account_id", "43")]
        [InlineData("plan", "weekly")]
        [InlineData("language", "pt")]
        [InlineData("code", "bad code")]
        [InlineData("changed", "no")]
        [InlineData("referrer_days", "-1")]
        public void SummaryRejectsForeignOrMalformedReplies(string key, string value)
        {
            var data = Summary();
            // plan and the day counts live in the first rewards entry, and the other keys on the
            // top-level object.
            var target = key.Contains("days") || key == "plan" ? (JObject)data["rewards"][0] : data;
            target[key] = value;
            // Each case breaks one rule: a different account, plan or language, a code containing
            // a space, a non-boolean changed, or negative days.
            Assert.Equal("invalid_response", Assert.Throws<InviteFailure>(() => InviteSummary.Parse(data, "42")).Code);
        }

        [Fact]
        public void HistoryAndQrRepliesAreChecked()
        {
            var page = InviteHistory.Parse(new JObject
            {
                ["cursor"] = null,
                ["rows"] = new JArray(new JObject { ["id"] = 5, ["username"] = "bob", ["joined_at"] = "2026-01-02", ["status"] = "granted", ["paid"] = true, ["days"] = 7 })
            });
            Assert.Null(page.Cursor);
            Assert.Equal("5", page.Rows.Single().Id);
            // A numeric id 5 becomes "5", while a string id with a leading zero is refused.
            Assert.Throws<InviteFailure>(() => InviteHistory.Parse(new JObject { ["rows"] = new JArray(new JObject { ["id"] = "05" }) }));
            var png = Convert.ToBase64String(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1 });
            // The nine decoded bytes come back whole when the code matches. Another code gives
            // code_conflict, and a payload without the same leading bytes gives invalid_response.
            Assert.Equal(9, InviteJson.Png(new JObject { ["code"] = "Alpha_1", ["png"] = png }, "Alpha_1").Length);
            Assert.Equal("code_conflict", Assert.Throws<InviteFailure>(() => InviteJson.Png(new JObject { ["code"] = "Other", ["png"] = png }, "Alpha_1")).Code);
            Assert.Equal("invalid_response", Assert.Throws<InviteFailure>(() => InviteJson.Png(new JObject { ["code"] = "Alpha_1", ["png"] = "aGVsbG8=" }, "Alpha_1")).Code);
        }

        /// <summary>
        /// now defaults to 1000, and token is the function the client calls for a device token.
        /// </summary>
        private static NativeInviteClient Client(Server server, long now = 1000, Func<CancellationToken, Task<string>> token = null) =>
            new NativeInviteClient("42", "en", "pc_renmenia", "pc_zalrilio", "20.20.0", "2500", true, server, () => now, token);

        [Fact]
        public async Task ClientSendsTheActionFormAndReturnsData()
        {
            var server = new Server { Reply = "{\"ok\":true,\"code\":\"ready\",\"data\":{\"x\":1}}" };
            var data = await Client(server).SendAsync("qr", "secret".ToCharArray(), new Dictionary<string, string> { ["expected_code"] = "Alpha_1" }, CancellationToken.None);
            Assert.Equal(1, (int)data["x"]);
            var (request, body) = server.Seen.Single();
            Assert.Equal(HttpMethod.Post, request.Method);
            // A plain credential travels in the form as cred, so no Authorization header is set.
            Assert.Null(request.Headers.Authorization);
            Assert.True(request.Headers.CacheControl.NoStore);
            // Splits the url-encoded body into fields. The expected dictionary lists every field
            // the client adds around the caller's expected_code.
            var form = body.Split('&').Select(p => p.Split('=')).ToDictionary(p => p[0], p => Uri.UnescapeDataString(p[1]));
            Assert.Equal(new Dictionary<string, string> { ["action"] = "qr", ["vpsid"] = "42", ["cred"] = "secret", ["lang"] = "en", ["app"] = "pc_renmenia",
                ["source"] = "pc_zalrilio", ["ver"] = "20.20.0", ["ser"] = "2500", ["expected_code"] = "Alpha_1" }, form);
        }

        [Fact]
        public async Task DeviceMarkerSendsTheFreshTokenInsteadOfAPassword()
        {
            var server = new Server { Reply = "{\"ok\":true,\"code\":\"ready\",\"data\":{}}" };
            // The credential "device-auth-v2" makes the client fetch a token and send it as a
            // Bearer header with auth version 2, instead of sending the credential itself.
            await Client(server, token: _ => Task.FromResult("device-token")).SendAsync("summary", "device-auth-v2".ToCharArray(), new Dictionary<string, string>(), CancellationToken.None);
            var request = server.Seen.Single().Request;
            Assert.Equal("Bearer device-token", request.Headers.Authorization.ToString());
            Assert.Equal("2", request.Headers.GetValues("X-Zalrilio-Auth-Version").Single());
        }

        /// <summary>
        /// Status 401 asks for reauthentication, and a known code such as code_in_use passes
        /// through. An unrecognised server code or an unexpected success code becomes
        /// invalid_response with the HTTP status kept. A missing data object or an unparsable body
        /// reports status 0.
        /// </summary>
        [Theory]
        [InlineData(401, "{\"ok\":false,\"code\":\"x\"}", "reauthentication_required", 401)]
        [InlineData(409, "{\"ok\":false,\"code\":\"code_in_use\"}", "code_in_use", 409)]
        [InlineData(400, "{\"ok\":false,\"code\":\"secret_server_detail\"}", "invalid_response", 400)]
        [InlineData(200, "{\"ok\":true,\"code\":\"pending\",\"data\":{}}", "invalid_response", 200)]
        [InlineData(200, "{\"ok\":true,\"code\":\"ready\"}", "invalid_response", 0)]
        [InlineData(200, "not json", "invalid_response", 0)]
        public async Task ClientMapsReplyCodes(int status, string reply, string code, int failureStatus)
        {
            var server = new Server { Status = (HttpStatusCode)status, Reply = reply };
            var failure = await Assert.ThrowsAsync<InviteFailure>(() => Client(server).SendAsync("summary", "secret".ToCharArray(), new Dictionary<string, string>(), CancellationToken.None));
            Assert.Equal(code, failure.Code);
            Assert.Equal(failureStatus, failure.Status);
        }

        [Fact]
        public async Task RateLimitHoldsLaterCallsWithoutSending()
        {
            // With the clock at 1000 and retry_after 30, RetryAt becomes 1000 + 30 × 1000 = 31000.
            var server = new Server { Status = (HttpStatusCode)429, Reply = "{\"ok\":false,\"code\":\"rate_limited\",\"retry_after\":30}" };
            var client = Client(server);
            Assert.Equal("rate_limited", (await Assert.ThrowsAsync<InviteFailure>(() => client.SendAsync("summary", "secret".ToCharArray(), new Dictionary<string, string>(), CancellationToken.None))).Code);
            Assert.Equal(31000, client.RetryAt);
            // Before RetryAt the second call fails at once with status 429, so the handler sees
            // only the first request.
            Assert.Equal(429, (await Assert.ThrowsAsync<InviteFailure>(() => client.SendAsync("summary", "secret".ToCharArray(), new Dictionary<string, string>(), CancellationToken.None))).Status);
            Assert.Single(server.Seen);
        }

        [Fact]
        public async Task CappedHistoryReloadsFromTheFirstPageAfterASummaryRefresh()
        {
            string Ready(JObject data) => new JObject { ["ok"] = true, ["code"] = "ready", ["data"] = data }.ToString();
            JObject Page(int id, string cursor) => new JObject { ["cursor"] = cursor, ["rows"] = new JArray(new JObject {
                ["id"] = id, ["username"] = "bob", ["joined_at"] = "2026-01-02", ["status"] = "granted", ["paid"] = true, ["days"] = 7 }) };
            var server = new Server { Reply = Ready(Summary()) };
            var session = new NativeInviteSession("42", Client(server), new NativeInvitePendingStore("42", "alice", Folder(), new Plain()),
                () => true, _ => Task.CompletedTask, () => Task.FromResult<IDisposable>(null));
            // The session is activated and given the credential before the first refresh.
            session.Activate();
            session.PrepareAuthentication("secret".ToCharArray());
            await session.RefreshAsync();
            // Every page carries a cursor, so paging goes on, and after five pages the session
            // reports its history as capped.
            for (int page = 1; page <= 5; page++)
            {
                server.Reply = Ready(Page(page, "c" + page));
                await session.LoadHistoryAsync();
            }
            Assert.True(session.HistoryCapped);
            server.Reply = Ready(Summary());
            // A summary refresh after a capped history marks the history for reload.
            await session.RefreshAsync();
            Assert.True(session.HistoryRefreshRequired);
            server.Reply = Ready(Page(9, null));
            await session.LoadHistoryAsync();
            // The reload starts from the first page and replaces the rows, so only id 9 is left.
            Assert.Equal("9", session.History.Single().Id);
        }

        /// <summary>
        /// Every case is refused before any request. The credential "temp" and the account id
        /// itself call for reauthentication. A delete, a qr without expected_code and a history
        /// limit of 50 are invalid requests. A new code "ab" gives invalid_response.
        /// </summary>
        [Theory]
        [InlineData("summary", "temp", "", "reauthentication_required")]
        [InlineData("summary", "42", "", "reauthentication_required")]
        [InlineData("delete", "secret", "", "invalid_request")]
        [InlineData("qr", "secret", "", "invalid_request")]
        [InlineData("history", "secret", "limit=50", "invalid_request")]
        [InlineData("update_code", "secret", "expected_code=Alpha_1&new_code=ab&request_id=7c9e6679-7425-40de-944b-e07fc1f90ae7", "invalid_response")]
        public async Task ClientRefusesBadRequestsBeforeSending(string action, string credential, string extra, string code)
        {
            var server = new Server();
            // Turns extra into fields without unescaping, and an empty string gives no fields.
            var fields = extra.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries).Select(p => p.Split('=')).ToDictionary(p => p[0], p => p[1]);
            Assert.Equal(code, (await Assert.ThrowsAsync<InviteFailure>(() => Client(server).SendAsync(action, credential.ToCharArray(), fields, CancellationToken.None))).Code);
            Assert.Empty(server.Seen);
        }
    }
}
