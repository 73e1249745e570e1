/*
 * Exercises a TestHost's web server over real HTTP and WebSocket connections. It covers public
 * routes, the login modes, the rate limit and licence gate, the authenticated system, files,
 * clipboard and chat API, and a live WebSocket session. Login posts JSON to the login route and
 * parses the reply whatever the status. Send, Receive and ReceiveBytes wrap the client socket,
 * joining fragmented messages and allowing 10 seconds per read. XdoMouse reads the pointer
 * position through xdotool so the effect of a mouse message can be checked.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using TorleZa;
using Xunit;

namespace TalneTix.Tests
{
    public class WebServerTests
    {
        /// <summary>
        /// The body is parsed even on error statuses, so callers can read its error field.
        /// </summary>
        private static Dictionary<string, object> Login(TestHost h, object body, out int status)
        {
            byte[] res = TestEnv.Http("POST", h.BaseUrl + "/api/auth/login", TestEnv.JsonBody(body), out status);
            return TestEnv.ParseJson(res);
        }

        [Fact]
        public void PublicRoutesServeInfoClientQrAndApkRanges()
        {
            using (var h = new TestHost())
            {
                var info = TestEnv.ParseJson(TestEnv.Http("GET", h.BaseUrl + "/api/public-info", null, out int status));
                Assert.Equal(200, status);
                Assert.Equal(h.Config.Data.DeskId, info["deskId"]);
                // hasApk mirrors whether the APK file exists on disk.
                Assert.Equal(File.Exists(h.Config.ApkPath), info["hasApk"]);

                // Fetched before any override exists, so the embedded script can be compared with
                // the local one.
                string app = Encoding.UTF8.GetString(TestEnv.Http("GET", h.BaseUrl + "/app.js", null, out status));
                Assert.Equal(200, status);
                // A file in the config's web folder overrides the embedded one.
                Directory.CreateDirectory(h.Config.WebRoot);
                File.WriteAllText(Path.Combine(h.Config.WebRoot, "app.js"), "// local override");
                Assert.Equal("// local override", Encoding.UTF8.GetString(TestEnv.Http("GET", h.BaseUrl + "/app.js", null, out status)));
                Assert.NotEqual("// local override", app);

                // The URL for the QR code is escaped so that its ? and = reach the server as part
                // of one query value.
                string svg = Encoding.UTF8.GetString(TestEnv.Http("GET", h.BaseUrl + "/api/qr.svg?u=" + Uri.EscapeDataString("http://x/?pair=1"), null, out status));
                Assert.StartsWith("<svg", svg);

                byte[] apk = File.ReadAllBytes(h.Config.ApkPath);
                // HTTP ranges are inclusive, so bytes=10-19 asks for 10 bytes starting at offset
                // 10 and gets a 206 partial response.
                byte[] part = TestEnv.Http("GET", h.BaseUrl + "/download/TalneTix.apk", null, out status, new Dictionary<string, string> { { "Range", "bytes=10-19" } });
                Assert.Equal(206, status);
                Assert.Equal(apk.Skip(10).Take(10), part);
                TestEnv.Http("GET", h.BaseUrl + "/nada", null, out status);
                Assert.Equal(404, status);
            }
        }

        [Fact]
        public void LoginByPinLinkAndTokenWithRememberAndApproval()
        {
            using (var h = new TestHost())
            {
                Login(h, new { pin = "errado" }, out int status);
                Assert.Equal(401, status);

                // A pairing-code login with remember set returns a device token along with a
                // ticket bound to the given device name.
                var pair = Login(h, new { pairCode = h.Config.ActivePairCode, deviceName = "Tablet", remember = true }, out status);
                Assert.Equal(200, status);
                string token = (string)pair["deviceToken"];
                Assert.True(h.Config.ValidateSessionTicket((string)pair["ticket"], out _, out string name) && name == "Tablet");

                // Logging in by token keeps the name stored at pairing and ignores the new
                // deviceName.
                var tap = Login(h, new { deviceToken = token, deviceName = "Outro nome" }, out status);
                Assert.True(h.Config.ValidateSessionTicket((string)tap["ticket"], out _, out name) && name == "Tablet");
                // The part of the token before the first colon identifies the device. Once it is
                // revoked, the same token gets 401.
                h.Config.RevokeDevice(token.Split(':')[0]);
                Login(h, new { deviceToken = token }, out status);
                Assert.Equal(401, status);

                var pin = Login(h, new { pin = h.Config.Data.DisplayPinHint, remember = false }, out status);
                Assert.Equal(200, status);
                // With remember false, no device token is issued.
                Assert.False(pin.ContainsKey("deviceToken"));

                // Screen approval: no handler or a refusal keeps the device out.
                h.Config.Data.RequireScreenApproval = true;
                // With approval required and no OnApprovalRequested handler set, a correct PIN
                // still gets 403.
                Login(h, new { pin = h.Config.Data.DisplayPinHint }, out status);
                Assert.Equal(403, status);
                string asked = null;
                // The handler receives the device name and the client address; returning true lets
                // the login through.
                h.Server.OnApprovalRequested = (dev, ip) => { asked = dev; return true; };
                Login(h, new { pin = h.Config.Data.DisplayPinHint, deviceName = "Celular da Ana" }, out status);
                Assert.Equal(200, status);
                Assert.Equal("Celular da Ana", asked);
            }
        }

        [Fact]
        public void LoginIsRateLimitedAndGatedByTheLicence()
        {
            using (var h = new TestHost())
            {
                int status = 0;
                // Nine wrong PINs in a row end with a 429 status.
                for (int i = 0; i < 9; i++) Login(h, new { pin = "errado" + i }, out status);
                Assert.Equal(429, status);
                // Once limited, even the correct PIN gets 429, so the limit is applied before the
                // PIN is checked.
                Login(h, new { pin = h.Config.Data.DisplayPinHint }, out status);
                Assert.Equal(429, status);
            }
            // With gateSelfTest off, the host's gate refuses connections.
            using (var h = new TestHost(gateSelfTest: false))
            {
                var res = Login(h, new { pin = h.Config.Data.DisplayPinHint }, out int status);
                Assert.Equal(403, status);
                // The reason the gate gives is the same text the login route returned as its
                // error.
                h.Gate.AllowConnections(out string reason);
                Assert.Equal(reason, res["error"]);
                // While the gate is closed, even a valid ticket is refused with 403.
                TestEnv.Http("GET", h.BaseUrl + "/api/system/stats", null, out status, h.Auth(h.Ticket()));
                Assert.Equal(403, status);
            }
        }

        [Fact]
        public void AuthenticatedApiCoversSystemFilesClipboardAndChat()
        {
            using (var h = new TestHost())
            {
                var auth = h.Auth(h.Ticket("Celular"));
                // Without the authorization header the route answers 401.
                TestEnv.Http("GET", h.BaseUrl + "/api/system/stats", null, out int status);
                Assert.Equal(401, status);
                var stats = (Dictionary<string, object>)TestEnv.ParseJson(TestEnv.Http("GET", h.BaseUrl + "/api/system/stats", null, out status, auth))["stats"];
                Assert.True(Convert.ToDouble(stats["RamTotalGb"]) > 0);

                // A sleep process serves as a kill target. The filter narrows the process list to
                // it, and WaitForExit confirms that the kill took effect.
                using (Process sleeper = Process.Start("sleep", "60"))
                {
                    var procs = (ArrayList)TestEnv.ParseJson(TestEnv.Http("GET", h.BaseUrl + "/api/system/processes?filter=sleep", null, out status, auth))["processes"];
                    Assert.Contains(procs.Cast<Dictionary<string, object>>(), p => Convert.ToInt32(p["Pid"]) == sleeper.Id);
                    TestEnv.Http("POST", h.BaseUrl + "/api/system/kill", TestEnv.JsonBody(new { pid = sleeper.Id }), out status, auth);
                    Assert.Equal(200, status);
                    Assert.True(sleeper.WaitForExit(5000));
                }

                string dir = TestEnv.TempDir();
                TestEnv.Http("POST", h.BaseUrl + "/api/files/action", TestEnv.JsonBody(new { action = "mkdir", path = dir, name = "fotos" }), out status, auth);
                string sub = Path.Combine(dir, "fotos");
                byte[] data = Encoding.UTF8.GetBytes(new string('x', 100000));
                // name=a%20b.txt decodes to "a b.txt". The reply's savedPath is the full path
                // inside fotos.
                var up = TestEnv.ParseJson(TestEnv.Http("POST", h.BaseUrl + "/api/files/upload?dir=" + Uri.EscapeDataString(sub) + "&name=a%20b.txt", data, out status, auth));
                Assert.Equal(Path.Combine(sub, "a b.txt"), up["savedPath"]);
                var list = TestEnv.ParseJson(TestEnv.Http("GET", h.BaseUrl + "/api/files/list?path=" + Uri.EscapeDataString(sub), null, out status, auth));
                // Listing fotos reports dir as its parent and exactly the one uploaded file.
                Assert.Equal(dir, list["parent"]);
                Assert.Single((ArrayList)list["entries"]);
                // Here the ticket goes in the query string instead of a header, and the raw file
                // bytes come back.
                Assert.Equal(data, TestEnv.Http("GET", h.BaseUrl + "/api/files/download?ticket=" + h.Ticket() + "&path=" + Uri.EscapeDataString((string)up["savedPath"]), null, out status));
                // Downloading a folder returns a zip archive of its contents.
                byte[] zip = TestEnv.Http("GET", h.BaseUrl + "/api/files/download?path=" + Uri.EscapeDataString(sub), null, out status, auth);
                using (var za = new ZipArchive(new MemoryStream(zip))) Assert.NotNull(za.GetEntry("a b.txt"));
                TestEnv.Http("POST", h.BaseUrl + "/api/files/action", TestEnv.JsonBody(new { action = "delete", path = sub }), out status, auth);
                Assert.False(Directory.Exists(sub));
                Assert.NotEmpty((ArrayList)TestEnv.ParseJson(TestEnv.Http("GET", h.BaseUrl + "/api/files/quick", null, out status, auth))["paths"]);
                // Turning off AllowFiles makes file routes answer 403 to the same still-valid
                // ticket.
                h.Config.Data.AllowFiles = false;
                TestEnv.Http("GET", h.BaseUrl + "/api/files/quick", null, out status, auth);
                Assert.Equal(403, status);

                TestEnv.Http("POST", h.BaseUrl + "/api/clipboard", TestEnv.JsonBody(new { text = "olá área" }), out status, auth);
                Assert.Equal(200, status);
                Assert.Equal("olá área", TestEnv.ParseJson(TestEnv.Http("GET", h.BaseUrl + "/api/clipboard", null, out status, auth))["text"]);

                TestEnv.Http("POST", h.BaseUrl + "/api/chat", TestEnv.JsonBody(new { text = "oi PC" }), out status, auth);
                // The sender is the device name bound to the ticket ("Celular"), not a field of
                // the request.
                ChatMessage last = h.Config.ChatHistory.Last();
                Assert.Equal("Celular", last.Sender);
                Assert.Equal("oi PC", last.Text);
            }
        }

        [Fact]
        public void WebSocketStreamsChatsAudioInputAndDisconnects()
        {
            using (var h = new TestHost())
            using (var ws = new ClientWebSocket())
            {
                int changes = 0;
                // The handler is attached before connecting, so it counts both the connect and the
                // later disconnect.
                h.Server.OnSessionsChanged += () => Interlocked.Increment(ref changes);
                // Swapping the scheme also turns https into wss. The ticket goes in the query
                // string.
                ws.ConnectAsync(new Uri(h.BaseUrl.Replace("http", "ws") + "/ws?ticket=" + h.Ticket()), CancellationToken.None).Wait(10000);
                Assert.Contains("\"hello\"", Receive(ws, out _));
                Assert.Single(h.Server.Sessions);

                Send(ws, "{\"t\":\"ping\",\"ts\":42}");
                // Starts a stream of monitor 0 at 50% scale, 10 fps and quality 60.
                Send(ws, "{\"t\":\"stream\",\"monitor\":0,\"fps\":10,\"scale\":50,\"quality\":60}");
                Send(ws, "{\"t\":\"audio\",\"on\":true}");
                Send(ws, "{\"t\":\"mouse\",\"a\":\"move\",\"x\":0.25,\"y\":0.5}");
                h.Config.AddChat("PC", "olá celular");
                bool pong = false, chat = false, audio = false;
                int frames = 0;
                var until = DateTime.UtcNow.AddSeconds(20);
                // Loops until a pong, the chat, audio and four frames have all arrived, or 20
                // seconds pass. Each read can also throw after 10 seconds.
                while ((!pong || !chat || !audio || frames < 4) && DateTime.UtcNow < until)
                {
                    byte[] msg = ReceiveBytes(ws, out WebSocketMessageType type);
                    string text = Encoding.UTF8.GetString(msg);
                    pong |= text.Contains("\"pong\"") && text.Contains("42");
                    chat |= text.Contains("olá celular");
                    // Audio arrives as binary messages with type byte 0x02 and at least one
                    // payload byte.
                    audio |= type == WebSocketMessageType.Binary && msg[0] == 0x02 && msg.Length > 1;
                    if (type == WebSocketMessageType.Binary && msg[0] == 0x01)
                    {
                        frames++;
                        // Frame messages carry the width in bytes 1–2, little-endian. At scale 50,
                        // a 1280-pixel screen gives 1280 × 50 / 100 = 640.
                        Assert.Equal(1280 * 50 / 100, msg[1] | (msg[2] << 8));
                        // Echoes the frame's uint32 sequence number from offset 10 with rtt 7,
                        // which the server stores as the session's PingMs.
                        Send(ws, "{\"t\":\"ack\",\"seq\":" + BitConverter.ToUInt32(msg, 10) + ",\"rtt\":7}");
                    }
                }
                Assert.True(pong && chat && audio && frames >= 4, "pong=" + pong + " chat=" + chat + " audio=" + audio + " frames=" + frames);
                Assert.Equal(7, h.Server.Sessions.Values.Single().PingMs);
                // The move to (0.25, 0.5) should place the pointer at 320,400, that is a quarter
                // of 1280 and half of 800 pixels.
                Assert.Equal("320,400", XdoMouse());

                // Disconnecting empties Sessions before returning and fires the change event a
                // second time.
                h.Server.DisconnectAllSessions();
                Assert.Empty(h.Server.Sessions);
                Assert.Equal(2, changes);
                // The client sees the close frame.
                var until2 = DateTime.UtcNow.AddSeconds(5);
                while (ws.State == WebSocketState.Open && DateTime.UtcNow < until2) ReceiveBytes(ws, out _);
                Assert.NotEqual(WebSocketState.Open, ws.State);
            }
        }

        private static string XdoMouse()
        {
            var p = Process.Start(new ProcessStartInfo("xdotool", "getmouselocation") { UseShellExecute = false, RedirectStandardOutput = true });
            string o = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            var parts = o.Split(' ');
            // xdotool prints fields like "x:320 y:400 …", so Substring(2) strips the "x:" and "y:"
            // prefixes.
            return parts[0].Substring(2) + "," + parts[1].Substring(2);
        }

        private static void Send(ClientWebSocket ws, string text)
        {
            // Sends the text as a single complete message and blocks until it is sent.
            ws.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(text)), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
        }

        private static string Receive(ClientWebSocket ws, out WebSocketMessageType type)
        {
            return Encoding.UTF8.GetString(ReceiveBytes(ws, out type));
        }

        private static byte[] ReceiveBytes(ClientWebSocket ws, out WebSocketMessageType type)
        {
            var ms = new MemoryStream();
            var buf = new byte[65536];
            WebSocketReceiveResult r;
            do
            {
                // Each fragment read may take up to 10 seconds. The message type reported is that
                // of the last fragment.
                var task = ws.ReceiveAsync(new ArraySegment<byte>(buf), CancellationToken.None);
                if (!task.Wait(10000)) throw new TimeoutException("Nada recebido do WebSocket.");
                r = task.Result;
                ms.Write(buf, 0, r.Count);
            } while (!r.EndOfMessage);
            type = r.MessageType;
            return ms.ToArray();
        }
    }
}
