/*
 * Drives the embedded web client through headless Chromium against a TestHost on loopback. One
 * test logs in with the PIN, checks the screen image, browses, uploads and downloads files, opens
 * the system tab, sends a chat message, then logs in again through the pairing link. Browser
 * starts Chromium on a throwaway profile and reads the DevTools port that Chromium writes there.
 * It then opens a WebSocket to the first page target and sends numbered protocol commands,
 * matching each reply by its id. Every page action goes through Eval or Wait.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using Xunit;

namespace TalneTix.Tests
{
    /// <summary>
    /// The embedded web client in headless Chromium (driven over the DevTools protocol) against a
    /// host in this process on loopback.
    /// </summary>
    public class WebClientTests
    {
        [Fact]
        public void ClientLogsInShowsScreenFilesSystemAndChat()
        {
            // The profile folder is Chromium's user-data folder and also holds the file to upload.
            // It is deleted only after the browser is disposed.
            string profile = TestEnv.TempDir(), dir = TestEnv.TempDir(), upload = Path.Combine(profile, "enviado.txt");
            File.WriteAllText(Path.Combine(dir, "ola.txt"), "conteudo do PC");
            File.WriteAllText(upload, "do navegador");
            using (TestHost host = new TestHost())
            using (Browser b = new Browser(profile))
            {
                b.Go(host.BaseUrl + "/");
                // Js turns the PIN hint into a JSON string literal so it can be spliced safely
                // into the script.
                b.Eval("$('pin').value=" + Js(host.Config.Data.DisplayPinHint) + ";$('devName').value='Chromium';$('loginBtn').click()");
                b.Wait("!$('app').hidden");
                // A positive naturalWidth shows that the screen image has loaded at least one
                // picture.
                b.Wait("$('view').naturalWidth>0");

                b.Eval("document.querySelector('[data-tab=files]').click();$('path').value=" + Js(dir) + ";$('pathForm').requestSubmit()");
                b.Wait("$('list').textContent.includes('ola.txt')");
                // Page script cannot fill a file input, so the DevTools command attaches the file
                // to the input's remote object handle. The client's upload then writes it into
                // dir.
                b.Call("DOM.setFileInputFiles", new { files = new[] { upload }, objectId = b.Object("$('upfile')") });
                b.Wait("$('list').textContent.includes('enviado.txt')");
                Assert.Equal("do navegador", File.ReadAllText(Path.Combine(dir, "enviado.txt")));
                // The expression evaluates to a promise, and Evaluate awaits it, so the value is
                // the downloaded text.
                Assert.Equal("conteudo do PC", b.Eval("fetch(document.querySelector('#list a[download=\"ola.txt\"]').href).then(r=>r.text())"));

                b.Eval("document.querySelector('[data-tab=sys]').click()");
                b.Wait("$('stats').textContent.includes('RAM') && $('procs').children.length>0");

                b.Eval("document.querySelector('[data-tab=chat]').click();$('chatText').value='Olá do navegador';$('chatForm').requestSubmit()");
                b.Wait("$('msgs').textContent.includes('Chromium: Olá do navegador')");
                // The list is read under a lock on itself because the host adds messages from its
                // own threads while the test runs.
                lock (host.Config.ChatHistory)
                    Assert.Contains(host.Config.ChatHistory, m => m.Sender == "Chromium" && m.Text == "Olá do navegador");

                // The pairing link logs in with its code; "remember" keeps a device token.
                b.Go(host.BaseUrl + "/?pair=" + host.Config.ActivePairCode);
                b.Eval("$('remember').checked=true;$('loginBtn').click()");
                // A truthy localStorage.token shows that ticking remember made the client store a
                // device token.
                b.Wait("!$('app').hidden && !!localStorage.token");
            }
            // Best-effort cleanup after Chromium has exited; any failure is ignored.
            try { Directory.Delete(profile, true); } catch { }
        }

        static string Js(string s) { return TestEnv.Json.Serialize(s); }

        /// <summary>Headless Chromium with one page, evaluated through its DevTools WebSocket.</summary>
        sealed class Browser : IDisposable
        {
            /// <summary>
            /// lastId increases with each Call, so every command gets a fresh id for matching its
            /// reply.
            /// </summary>
            readonly Process proc;
            readonly ClientWebSocket ws = new ClientWebSocket();
            int lastId;

            public Browser(string profile)
            {
                // Port 0 lets Chromium pick a free debugging port, which Connect then reads from
                // the profile. remote-allow-origins lets the test's WebSocket attach.
                proc = Process.Start(new ProcessStartInfo("chromium", "--headless --no-sandbox --disable-gpu --disable-quic --no-first-run " +
                    "--disable-background-networking --disable-component-update --disable-sync --remote-debugging-port=0 " +
                    "--remote-allow-origins=* --user-data-dir=\"" + profile + "\" about:blank")
                { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
                proc.BeginOutputReadLine();
                proc.BeginErrorReadLine();
                // If connecting fails, Dispose closes or kills the Chromium process before the
                // exception propagates.
                try { Connect(profile); } catch { Dispose(); throw; }
            }

            void Connect(string profile)
            {
                // Chromium writes its DevTools port into the profile folder once it listens.
                string portFile = Path.Combine(profile, "DevToolsActivePort");
                // Waits up to 100 × 200 ms, 20 seconds. If the file never appears, the read below
                // throws.
                for (int i = 0; i < 100 && !File.Exists(portFile); i++) Thread.Sleep(200);
                int status;
                // The first line of the file is the port number.
                string url = "http://127.0.0.1:" + File.ReadAllLines(portFile)[0] + "/json/list";
                var page = TestEnv.Json.Deserialize<List<Dictionary<string, object>>>(Encoding.UTF8.GetString(TestEnv.Http("GET", url, null, out status)))
                    .First(t => (string)t["type"] == "page");
                ws.ConnectAsync(new Uri((string)page["webSocketDebuggerUrl"]), CancellationToken.None).Wait(10000);
            }

            public Dictionary<string, object> Call(string method, object args)
            {
                // Sends one command, then reads whole messages, joining fragments, until one
                // carries the same id. Protocol events and other replies in between are dropped.
                // Each read times out after 20 seconds.
                int id = ++lastId;
                byte[] msg = Encoding.UTF8.GetBytes(TestEnv.Json.Serialize(new { id, method, @params = args }));
                ws.SendAsync(new ArraySegment<byte>(msg), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
                byte[] buf = new byte[1 << 16];
                while (true)
                {
                    MemoryStream ms = new MemoryStream();
                    WebSocketReceiveResult r;
                    do
                    {
                        r = ws.ReceiveAsync(new ArraySegment<byte>(buf), new CancellationTokenSource(20000).Token).Result;
                        ms.Write(buf, 0, r.Count);
                    } while (!r.EndOfMessage);
                    var d = TestEnv.ParseJson(ms.ToArray());
                    if (d.ContainsKey("id") && Convert.ToInt32(d["id"]) == id)
                    {
                        // A protocol error fails the test and shows the whole reply.
                        Assert.False(d.ContainsKey("error"), method + ": " + TestEnv.Json.Serialize(d));
                        return (Dictionary<string, object>)d["result"];
                    }
                }
            }

            Dictionary<string, object> Evaluate(string js, bool byValue)
            {
                // awaitPromise makes the result a resolved promise value. returnByValue picks a
                // JSON copy (Eval) or a remote object handle (Object).
                var res = Call("Runtime.evaluate", new { expression = js, awaitPromise = true, returnByValue = byValue });
                Assert.False(res.ContainsKey("exceptionDetails"), js + ": " + TestEnv.Json.Serialize(res));
                return (Dictionary<string, object>)res["result"];
            }

            public object Eval(string js)
            {
                object v;
                // Results such as undefined carry no value field, so Eval returns null for them.
                return Evaluate(js, true).TryGetValue("value", out v) ? v : null;
            }

            public string Object(string js) { return (string)Evaluate(js, false)["objectId"]; }

            /// <summary>
            /// Page.navigate returns before the page loads, so Go also waits until the URL matches
            /// and the document is complete.
            /// </summary>
            public void Go(string url)
            {
                Call("Page.navigate", new { url });
                Wait("location.href==" + Js(url) + " && document.readyState=='complete'");
            }

            /// <summary>Polls a page expression until it is true, for at most 20 seconds.</summary>
            public void Wait(string js)
            {
                for (DateTime end = DateTime.UtcNow.AddSeconds(20); DateTime.UtcNow < end; Thread.Sleep(100))
                    try { if (Eval("!!(" + js + ")") as bool? == true) return; } catch (Exception) { }
                // The failure message adds the page's #err and #msg text when #err exists, to show
                // what the client reported.
                Assert.Fail("Timed out: " + js + " | " + Eval("document.querySelector('#err') && $('err').textContent + ' ' + $('msg').textContent"));
            }

            public void Dispose()
            {
                // Asks Chromium to close through DevTools, ignoring a dead socket. The process is
                // killed if it has not exited within 5 seconds.
                try { Call("Browser.close", new { }); } catch { }
                if (!proc.WaitForExit(5000)) proc.Kill();
                ws.Dispose();
            }
        }
    }
}
