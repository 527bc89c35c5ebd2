/*
 * Covers three Globals edge cases: a traffic config whose inbound port is a range, a website
 * session that must not dispose a handler it was given, and the public IP lookup's fallback value.
 * The IP test edits IPHelper's private static endpoint list through reflection. It restores the
 * list afterwards because every caller shares it.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Renmenia.Globals;
using Xunit;

namespace Zalrilio.Tests
{
    public class GlobalsFaultTests
    {
        // A port range cannot be compared with the chosen port, so traffic is left unmonitored.
        [Fact]
        public void TrafficConfigWithAPortRangeIsLeftUnmonitored()
        {
            Assert.Null(DesktopTrafficConfig.Build(@"{""inbounds"":[{""port"":""10000-10010"",""protocol"":""socks""}]}", 20000));
        }

        /// <summary>
        /// Answers every request with a fixed authenticated owner state and throws once disposed,
        /// so any request after the session disposed it would fail the test.
        /// </summary>
        private sealed class StatusHandler : HttpMessageHandler
        {
            internal bool Disposed;
            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancel)
            {
                if (Disposed) throw new ObjectDisposedException("handler");
                return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(
                    @"{""ok"":true,""authenticated"":true,""state"":{""profile"":{""id"":""7""},""role"":""owner""}}") });
            }
            protected override void Dispose(bool disposing) { Disposed = true; base.Dispose(disposing); }
        }

        [Fact]
        public async Task ReauthenticatingKeepsTheCallersHandlerOpen()
        {
            var handler = new StatusHandler();
            // The handler is passed in by the caller, so the session must leave it open across
            // both reads: the reauthenticating one and the forced one.
            var session = WebsiteAccountSession.For("7", "user", "secret", false, () => Task.FromResult("token"), handler);
            await session.ReadState(reauthenticate: true);
            await session.ReadState(force: true);
            Assert.False(handler.Disposed);
        }

        // After every endpoint fails once, the next call asks again instead of returning the
        // loopback fallback for good.
        [Fact]
        public void PublicIpFallbackIsNotCached()
        {
            // The field holds the same array that IPHelper reads, so writing its elements changes
            // where lookups go. The clone keeps the original values so they can be restored.
            var endpoints = (string[])typeof(IPHelper).GetField("_endpoints", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            var saved = (string[])endpoints.Clone();
            // Binding a listener to port 0 obtains a free port, which is released at once so
            // HttpListener can take it.
            var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start();
            var url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/"; probe.Stop();
            var http = new HttpListener(); http.Prefixes.Add(url); http.Start();
            try
            {
                IPHelper.ClearCache();
                // Loopback port 1 is not expected to answer, so every endpoint fails and the
                // loopback address comes back.
                for (int i = 0; i < endpoints.Length; i++) endpoints[i] = "http://127.0.0.1:1/";
                Assert.Equal("127.0.0.1", IPHelper.FetchPublicIP());
                // Serves exactly one request, so the next lookup gets this address only if it
                // calls out again instead of reusing the fallback.
                Task.Run(() =>
                {
                    var context = http.GetContext(); var body = Encoding.ASCII.GetBytes("203.0.113.5");
                    context.Response.OutputStream.Write(body, 0, body.Length); context.Response.Close();
                });
                endpoints[0] = url;
                Assert.Equal("203.0.113.5", IPHelper.FetchPublicIP());
            }
            finally { Array.Copy(saved, endpoints, saved.Length); IPHelper.ClearCache(); http.Close(); }
        }
    }
}
