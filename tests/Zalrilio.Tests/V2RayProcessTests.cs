/*
 * Starts a script named xray through V2RayProcess and then kills it. It checks the output line the
 * script reports, the config the script received on standard input, the running state and the
 * sharing generation. The script is made executable with chmod, so the test needs a Unix-like
 * system.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Renmenia;
using Renmenia.Globals;
using Xunit;

namespace Zalrilio.Tests
{
    public class V2RayProcessTests
    {
        // A stand-in for xray: it keeps the config it reads from standard input, reports its asset
        // folder and runs until killed. Other commands (the traffic query) fail.
        private const string Core = "#!/bin/sh\n[ \"$1\" = run ] || exit 1\ncat > \"$0.json\"\necho \"assets=$XRAY_LOCATION_ASSET\"\nexec sleep 60\n";

        [Fact]
        public void StartsTheCoreWithTheJoinedConfigAndKillsIt()
        {
            // A fresh folder per run keeps runs from sharing the script or its captured config.
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string core = Path.Combine(dir, "xray");
            File.WriteAllText(core, Core);
            // WriteAllText leaves no execute bit. Waiting for chmod to exit prevents the start
            // from racing it.
            Process.Start("chmod", "+x " + core).WaitForExit();
            var v2Ray = new V2RayProcess();
            string output = null;
            var reported = new ManualResetEventSlim();
            // The handler keeps the latest line and signals the waiting test thread.
            v2Ray.OutputDataReceivedEvent += line => { output = line; reported.Set(); };
            string json = new ConfigV2RayJson(@"{""inbounds"":[],""outbounds"":[{""protocol"":""freedom""}]}").SetPortInMemory(23457);

            Assert.True(v2Ray.StartV2ray(core, json));
            // This bounds the wait at five seconds so a core that never prints fails the test
            // instead of hanging it.
            Assert.True(reported.Wait(5000));
            // The script echoes XRAY_LOCATION_ASSET, so this shows the process was given
            // GeoFileManager.GeoDirectory as its asset folder.
            Assert.Equal("assets=" + GeoFileManager.GeoDirectory, output);
            // The script saves standard input before it echoes, so once the line has arrived the
            // file holds the full config.
            string received = File.ReadAllText(core + ".json");
            // Neither tag appears in the input JSON, so both must come from what the process added
            // before sending the config.
            Assert.Contains("zalrilio-lan-http", received);
            Assert.Contains("zalrilio-private-traffic", received);
            Assert.True(v2Ray.IsRunning);
            Assert.True(v2Ray.Sharing.CoreGeneration > 0);

            v2Ray.KillV2ray();
            Assert.False(v2Ray.IsRunning);
            // Sharing is disposed separately, because killing the core does not release it.
            v2Ray.Sharing.Dispose();
        }
    }
}
