using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using TorleZa;
using Xunit;

namespace TalneTix.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void SelfTestPassesStepsOneToTenAndStopsAtTheLeaseVector()
        {
            // Self-test keeps its config.json beside the exe.
            string cfg = Path.Combine(TestEnv.AppDir, "config.json");
            bool had = File.Exists(cfg);
            StringBuilder output = new StringBuilder();
            using (var p = TestEnv.StartProgram("--selftest", null, out _, output, 120000))
            {
                try
                {
                    Assert.True(p.HasExited, output.ToString());
                    p.WaitForExit(); // stderr read to its end
                    string text = output.ToString();
                    for (int i = 1; i <= 10; i++) Assert.True(text.Contains("[PASS] " + i.ToString("00") + "."), text);
                    Assert.Contains("ASSERTION FAILED: Valid RSA-2048 authority signature rejected!", text);
                    Assert.NotEqual(0, p.ExitCode);
                }
                finally
                {
                    if (!p.HasExited) p.Kill();
                    if (!had) File.Delete(cfg);
                }
            }
        }

        [Fact]
        public void HeadlessServesHttpAndDiscoveryAndEndsOnCtrlC()
        {
            int port = TestEnv.FreePort();
            string data = TestEnv.TempDir();
            // The child's own data folder, its config moving discovery to a free port.
            ConfigManager config = new ConfigManager(Directory.CreateDirectory(Path.Combine(data, "TalneTix")).FullName);
            config.Data.DiscoveryPort = DiscoveryTests.FreeUdpPort();
            config.Save();
            StringBuilder output = new StringBuilder();
            var env = new Dictionary<string, string> { { "XDG_DATA_HOME", data } };
            using (var p = TestEnv.StartProgram("--headless --port " + port, "TALNETIX_READY", out string ready, output, 60000, null, env, true))
            {
                try
                {
                    Assert.True(ready != null, output.ToString());
                    Assert.Equal("TALNETIX_READY port=" + port + " deskId=" + config.Data.DeskId + " pair=" + config.ActivePairCode, ready.Trim());
                    TestEnv.Http("GET", "http://127.0.0.1:" + port + "/api/public-info", null, out int status);
                    Assert.Equal(200, status);
                    var host = TestEnv.Json.Deserialize<Dictionary<string, object>>(DiscoveryTests.Ask(config.Data.DiscoveryPort, "TALNETIX_DISCOVER"));
                    Assert.Equal(config.Data.DeskId, host["deskId"]);
                    Assert.Equal(port, host["port"]);

                    // Program hooks Ctrl+C only after printing READY: a Ctrl+C sent before the
                    // host catches SIGINT ends it by the signal. Then answer as a terminal the
                    // cursor query Mono sends on hooking it (it waits up to 1 s for it). Mono
                    // catches SIGINT before the handler is added and drops a Ctrl+C that comes
                    // in between, so Ctrl+C is sent again while the host runs.
                    Assert.True(System.Threading.SpinWait.SpinUntil(() => CatchesSigint(p.Id), 30000), output.ToString());
                    p.StandardInput.Write("\x1b[1;1R");
                    p.StandardInput.Flush();
                    System.Threading.Thread.Sleep(300);
                    for (int i = 0; i < 5 && !p.HasExited; i++)
                    {
                        try { p.StandardInput.Write("\x03"); p.StandardInput.Flush(); } catch (IOException) { }
                        p.WaitForExit(3000);
                    }
                    Assert.True(p.HasExited, "Ctrl+C não encerrou o host:\n" + output);
                    Assert.Equal(0, p.ExitCode);
                }
                finally { if (!p.HasExited) p.Kill(); }
            }
        }

        // Whether the mono process under pid (script(1), maybe a shell) has a SIGINT handler.
        private static bool CatchesSigint(int pid)
        {
            try
            {
                string status = File.ReadAllText("/proc/" + pid + "/status");
                if (File.ReadAllText("/proc/" + pid + "/comm").Trim() == "mono")
                    return (System.Convert.ToUInt64(Regex.Match(status, @"SigCgt:\s*(\w+)").Groups[1].Value, 16) & 2) != 0;
                foreach (string child in File.ReadAllText("/proc/" + pid + "/task/" + pid + "/children").Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries))
                    if (CatchesSigint(int.Parse(child))) return true;
            }
            catch (IOException) { }
            return false;
        }

        [Fact]
        public void HeadlessCopiesTheLegacyConfigOnlyOnce()
        {
            string legacy = Path.Combine(TestEnv.AppDir, "config.json");
            string saved = File.Exists(legacy) ? File.ReadAllText(legacy) : null;
            var env = new Dictionary<string, string> { { "XDG_DATA_HOME", TestEnv.TempDir() } };
            try
            {
                string[] first = RunWithNewLegacy(legacy, env);
                Assert.Equal(first[0], first[1]);
                // The data folder has its config now: a changed legacy file is not copied again.
                Assert.Equal(first[0], RunWithNewLegacy(legacy, env)[1]);
            }
            finally
            {
                if (saved == null) File.Delete(legacy); else File.WriteAllText(legacy, saved);
            }
        }

        // Desk ids of a new legacy config and of the host started after it.
        private static string[] RunWithNewLegacy(string legacy, Dictionary<string, string> env)
        {
            ConfigManager old = TestEnv.NewConfig();
            old.Data.DiscoveryPort = DiscoveryTests.FreeUdpPort();
            old.Save();
            File.Copy(old.ConfigPath, legacy, true);
            StringBuilder output = new StringBuilder();
            using (var p = TestEnv.StartProgram("--headless --port " + TestEnv.FreePort(), "TALNETIX_READY", out string ready, output, 60000, null, env))
            {
                if (!p.HasExited) p.Kill();
                Assert.True(ready != null, output.ToString());
                return new[] { old.Data.DeskId, Regex.Match(ready, "deskId=(.*) pair=").Groups[1].Value };
            }
        }
    }
}
