/*
 * Tests AutoUpdaterService's file handling. CleanupOldArtifacts must delete the .old and
 * .update.tmp files beside the executable while keeping the executable. StartBackgroundUpdate,
 * given a null or short hash, must not even open a connection to the update URL.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using TorleZa;
using Xunit;

namespace TalneTix.Tests
{
    public class AutoUpdaterTests
    {
        [Fact]
        public void CleanupRemovesOldAndPartialUpdateFiles()
        {
            string exe = Path.Combine(TestEnv.TempDir(), "TalneTix.exe");
            foreach (string f in new[] { exe, exe + ".old", exe + ".update.tmp" }) File.WriteAllText(f, "x");
            AutoUpdaterService.CleanupOldArtifacts(exe);
            Assert.True(File.Exists(exe));
            Assert.False(File.Exists(exe + ".old"));
            Assert.False(File.Exists(exe + ".update.tmp"));
        }

        [Fact]
        public void UpdateWithoutAFullHashDownloadsNothing()
        {
            string exe = Path.Combine(TestEnv.TempDir(), "TalneTix.exe");
            File.WriteAllText(exe, "x");
            TcpListener server = new TcpListener(IPAddress.Loopback, 0);
            server.Start();
            try
            {
                // The listener is started but never accepts, so any download attempt shows up as a
                // pending connection.
                string url = "http://127.0.0.1:" + ((IPEndPoint)server.LocalEndpoint).Port + "/TalneTix.exe";
                AutoUpdaterService up = AutoUpdaterService.Initialize(TestEnv.NewConfig(), exe, new string[0]);
                up.StartBackgroundUpdate("9.9.9", url, null, false);
                // "abc123" is far shorter than a 64-hex-digit SHA-256, so it counts as missing
                // just like null.
                up.StartBackgroundUpdate("9.9.9", url, "abc123", false);
                // Poll waits 1,000,000 µs (1 s); the socket being readable would mean the updater
                // connected.
                Assert.False(server.Server.Poll(1000000, SelectMode.SelectRead), "download sem hash SHA-256 completo");
                Assert.False(up.IsUpdateReady);
                Assert.False(File.Exists(exe + ".update.tmp"));
            }
            finally { server.Stop(); }
        }
    }
}
