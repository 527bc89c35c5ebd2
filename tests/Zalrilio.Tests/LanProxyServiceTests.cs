/*
 * Drives LanProxyService through a relay factory that the test supplies. Once the VPN is on and
 * the core inbounds are set, Refresh should start a relay on the port saved in the .port file.
 * Calling the failure callback handed to the factory should move the service to a failed state. A
 * second test fixes which port texts are accepted.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Renmenia.Globals;
using Xunit;

namespace Zalrilio.Tests
{
    public class LanProxyServiceTests
    {
        [Fact]
        public void StartsRelayOnSavedPortWhileConnectedAndStopsWhenListenerFails()
        {
            var path = Path.Combine(Path.GetTempPath(), "zalrilio-lan-" + Guid.NewGuid().ToString("N"), "lan");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The saved port is read from this file beside the given path, and 1090 must then
            // reach the factory.
            File.WriteAllText(path + ".port", "1090");
            var http = new TcpListener(IPAddress.Loopback, 0); http.Start();
            var socks = new TcpListener(IPAddress.Loopback, 0); socks.Start();
            var core = new LanCoreInbounds { HttpPort = ((IPEndPoint)http.LocalEndpoint).Port, SocksPort = ((IPEndPoint)socks.LocalEndpoint).Port };
            var network = LanNetwork.Create("eth0", IPAddress.Parse("192.168.1.10"), IPAddress.Parse("255.255.255.0"));
            int relayPort = 0; Action failed = null;
            try
            {
                // The factory records the requested port and the failure callback, and reports 5
                // bytes through counted. It binds the relay to loopback port 0 instead, so the
                // requested port need not be free.
                using (var service = new LanProxyService(() => network, () => "lan_proxy_firewall_open", path, (n, port, c, f, counted) =>
                {
                    relayPort = port; failed = f; counted(5);
                    return new LanTcpRelay(IPAddress.Loopback, 0, c.HttpPort, c.SocksPort, n.Contains, f);
                }))
                {
                    service.SetVpn(true);
                    service.SetCore(core, () => true);
                    // Start-up may finish on a later Refresh, so the loop polls up to 100 times at
                    // 50 ms each, about five seconds.
                    for (int i = 0; i < 100 && service.Snapshot.State != "running"; i++) { service.Refresh(); Thread.Sleep(50); }
                    var running = service.Snapshot;
                    Assert.Equal("running", running.State);
                    Assert.Equal("192.168.1.10", running.Address);
                    Assert.Equal(1090, relayPort);
                    Assert.Equal(5, running.SessionBytes);
                    // Calling the callback that the service gave the factory is what sets the
                    // failed state and the port-unavailable reason.
                    failed();
                    Assert.Equal("failed", service.Snapshot.State);
                    Assert.Equal("lan_proxy_port_unavailable", service.Snapshot.Reason);
                }
            }
            finally { http.Stop(); socks.Stop(); Directory.Delete(Path.GetDirectoryName(path), true); }
        }

        /// <summary>
        /// Only plain digits from 1 to 65535 pass, and leading zeros are allowed, so "0080" reads
        /// as 80. A sign, zero, empty text and 65536 all fail.
        /// </summary>
        [Theory]
        [InlineData("0080", true, 80)]
        [InlineData("65535", true, 65535)]
        [InlineData("65536", false, 0)]
        [InlineData("0", false, 0)]
        [InlineData("+80", false, 0)]
        [InlineData("", false, 0)]
        public void PortMustBeDigitsInRange(string text, bool valid, int port)
        {
            Assert.Equal(valid, LanProxyService.TryParsePort(text, out int value));
            if (valid) Assert.Equal(port, value);
        }
    }
}
