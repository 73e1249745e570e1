/*
 * Runs TunnelService with the cloudflared process it finds on PATH. The private _tunnelProc field
 * is read by reflection to kill the running process and to see which process replaced it. The
 * service must report a URL tied to the config's port and clear it when the process dies. It must
 * then start a new process, keep a single process when StartTunnel is called again during a retry,
 * and leave none after StopTunnel.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using TorleZa;
using Xunit;

namespace TalneTix.Tests
{
    /// <summary>TunnelService with the cloudflared stand-in found through the ';' PATH entry.</summary>
    public class TunnelTests
    {
        [Fact]
        public void TunnelReportsUrlRestartsWhenKilledAndStops()
        {
            // StartTunnel's UPnP probe must go to this machine, not to the SSDP multicast address.
            Assert.False(string.IsNullOrEmpty(Environment.GetEnvironmentVariable("TALNETIX_SSDP_ENDPOINT")));
            ConfigManager config = TestEnv.NewConfig(TestEnv.FreePort());
            // The expected URL carries the config's port, so matching it also shows the tunnel was
            // started for this port.
            string url = "https://talnetix-standin-" + config.Data.Port + ".trycloudflare.com";
            FieldInfo procField = typeof(TunnelService).GetField("_tunnelProc", BindingFlags.NonPublic | BindingFlags.Instance);
            TunnelService tunnel = new TunnelService(config);
            try
            {
                tunnel.StartTunnel();
                Assert.Equal(url, tunnel.EnsurePublicUrlReady(5000));
                Assert.StartsWith("Online", tunnel.StatusText);

                Process first = (Process)procField.GetValue(tunnel);
                int firstPid = first.Id;
                first.Kill();
                // PublicUrl first goes empty when the process dies, then returns once a new
                // process reports it; a different pid shows it is a new process.
                Assert.True(SpinWait.SpinUntil(() => tunnel.PublicUrl == "", 3000));
                Assert.True(SpinWait.SpinUntil(() => tunnel.PublicUrl == url, 6000));
                int pid = ((Process)procField.GetValue(tunnel)).Id;
                Assert.NotEqual(firstPid, pid);

                // Started again while the worker waits to retry: one worker, one tunnel process.
                Process.GetProcessById(pid).Kill();
                Assert.True(SpinWait.SpinUntil(() => tunnel.PublicUrl == "", 3000));
                tunnel.StartTunnel();
                Assert.Equal(url, tunnel.EnsurePublicUrlReady(5000));
                // 3.5 s leaves time for the retry pending from the kill to start a second process,
                // if the service were to start one.
                Thread.Sleep(3500);
                string[] running = Directory.GetDirectories("/proc").Where(d => { try { return File.ReadAllText(d + "/cmdline").Contains("127.0.0.1:" + config.Data.Port + "\0"); } catch { return false; } }).ToArray();
                Assert.Single(running);
                pid = ((Process)procField.GetValue(tunnel)).Id;
                Assert.Equal("/proc/" + pid, running[0]);

                tunnel.StopTunnel();
                Assert.False(tunnel.IsRunning);
                // StopTunnel ends the process, and ProcessGone also accepts a zombie with an empty
                // command line.
                Assert.True(TestEnv.ProcessGone(pid));
            }
            finally { tunnel.StopTunnel(); }
        }
    }
}
