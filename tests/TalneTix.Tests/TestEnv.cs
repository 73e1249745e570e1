using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Web.Script.Serialization;
using TorleZa;

namespace TalneTix.Tests
{
    /// <summary>
    /// Shared test plumbing: the build folder, free ports, fresh configs, in-process hosts joined
    /// as Program joins them, the headless program as a child process, and plain HTTP calls.
    /// </summary>
    public static class TestEnv
    {
        public static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 32 * 1024 * 1024 };

        /// <summary>Folder holding TalneTix.exe and the native stand-ins beside it.</summary>
        public static readonly string AppDir = Path.GetDirectoryName(typeof(ConfigManager).Assembly.Location);
        public static readonly string ExePath = typeof(ConfigManager).Assembly.Location;

        /// <summary>Loads the native plugin (stand-in beside TalneTix.exe), as Program does at start.</summary>
        public static void EnsurePlugin()
        {
            AudioBridge.Initialize(AppDir);
        }

        /// <summary>Waits up to 3 s for the process to be gone, or a zombie with an empty command line.</summary>
        public static bool ProcessGone(int pid)
        {
            return System.Threading.SpinWait.SpinUntil(() => { try { return File.ReadAllText("/proc/" + pid + "/cmdline") == ""; } catch (IOException) { return true; } }, 3000);
        }

        public static int FreePort()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public static string TempDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "talnetix-test-" + Guid.NewGuid().ToString("N").Substring(0, 10));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static ConfigManager NewConfig(int port = 0)
        {
            ConfigManager config = new ConfigManager(TempDir());
            if (port > 0) config.Data.Port = port;
            return config;
        }

        public static Dictionary<string, object> ParseJson(byte[] body)
        {
            return Json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(body));
        }

        /// <summary>One HTTP call; error statuses are returned, not thrown.</summary>
        public static byte[] Http(string method, string url, byte[] body, out int status, Dictionary<string, string> headers = null)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = method;
            req.Timeout = 15000;
            req.KeepAlive = false;
            if (headers != null)
                foreach (var kv in headers)
                {
                    if (kv.Key == "Range") { string[] r = kv.Value.Substring(6).Split('-'); req.AddRange(long.Parse(r[0]), long.Parse(r[1])); }
                    else req.Headers[kv.Key] = kv.Value;
                }
            if (body != null)
            {
                req.ContentLength = body.Length;
                using (Stream s = req.GetRequestStream()) s.Write(body, 0, body.Length);
            }
            HttpWebResponse res;
            try { res = (HttpWebResponse)req.GetResponse(); }
            catch (WebException ex) when (ex.Response != null) { res = (HttpWebResponse)ex.Response; }
            using (res)
            using (MemoryStream ms = new MemoryStream())
            {
                status = (int)res.StatusCode;
                res.GetResponseStream().CopyTo(ms);
                return ms.ToArray();
            }
        }

        public static byte[] JsonBody(object o)
        {
            return Encoding.UTF8.GetBytes(Json.Serialize(o));
        }

        /// <summary>
        /// Runs the program itself (`mono TalneTix.exe args`), or the stand-in of stubs/ named by
        /// stub (`mono <build>/stubs/STUB.exe args`), and waits for the line that starts with
        /// readyPrefix (null waits for exit). The caller kills it. env adds to the child's
        /// environment. tty runs it on a terminal (script(1), exec so that no shell sits between
        /// them to die of the SIGINT): only there does Mono hand Ctrl+C,
        /// a "\x03" written to its stdin, to Console.CancelKeyPress.
        /// </summary>
        public static Process StartProgram(string args, string readyPrefix, out string readyLine, StringBuilder output = null, int timeoutMs = 60000, string stub = null, Dictionary<string, string> env = null, bool tty = false)
        {
            // Stand-ins sit in <build>/stubs beside <build>/tests; CodeBase is the test dll's place before shadow copying.
            string exe = stub == null ? ExePath : Path.Combine(Path.GetDirectoryName(new Uri(typeof(TestEnv).Assembly.CodeBase).LocalPath), "..", "stubs", stub + ".exe");
            ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + args)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = true,
                WorkingDirectory = AppDir
            };
            if (tty) { psi.FileName = "script"; psi.Arguments = "-qfec \"exec mono '" + exe + "' " + args + "\" /dev/null"; psi.EnvironmentVariables["TERM"] = "xterm"; }
            if (env != null) foreach (var kv in env) psi.EnvironmentVariables[kv.Key] = kv.Value;
            Process p = Process.Start(psi);
            string found = null;
            var ready = new System.Threading.ManualResetEvent(false);
            p.OutputDataReceived += (s, e) =>
            {
                if (e.Data == null) { ready.Set(); return; }
                lock (psi) output?.AppendLine(e.Data);
                if (readyPrefix != null && found == null && e.Data.StartsWith(readyPrefix)) { found = e.Data; ready.Set(); }
            };
            p.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (psi) output?.AppendLine(e.Data); };
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            ready.WaitOne(timeoutMs);
            if (readyPrefix == null) p.WaitForExit(timeoutMs);
            readyLine = found;
            return p;
        }
    }
}
