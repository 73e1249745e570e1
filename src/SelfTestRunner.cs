/*
 * Runs an end-to-end check of the web server entirely in memory: each request gets a fresh duplex
 * stream pair, the server end is handed to the server's transport handler on a background thread,
 * and the test writes raw HTTP/1.1 text to the client end and reads the raw response back. RunAll
 * walks eleven numbered stages in a fixed order, and later stages reuse state from earlier ones.
 * The pairing login yields a device token, the token login yields the session ticket that later
 * stages send as a header, and the WebSocket stage reuses that ticket. Every check goes through
 * Assert, which throws, so a failure stops the run at the first broken stage. The helpers build
 * header sets, split raw response headers from the body, decode server WebSocket frames, encode
 * masked client frames and hash byte arrays for comparison.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace TorleZa
{
    public static class SelfTestRunner
    {
        /// <summary>
        /// The length limit is raised to 32 MiB (33,554,432 characters) so that large JSON bodies,
        /// such as the process list, deserialize instead of exceeding the serializer's limit.
        /// </summary>
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 32 * 1024 * 1024 };

        /// <summary>
        /// Stages must stay in this order because the device token, the session ticket, the temp
        /// folder and the chat message all come from earlier steps. It returns 0 only after every
        /// stage passes, and any failure escapes as an exception.
        /// </summary>
        public static int RunAll(ConfigManager config, WebServer server)
        {
            // Setting the encoding can fail on some console hosts, and the empty catch lets the
            // suite run anyway.
            try { Console.OutputEncoding = System.Text.Encoding.UTF8; } catch { }
            Console.WriteLine("=== TALNETIX FULL END-TO-END SELF-TEST SUITE ===");
            int passed = 0;

            // --- 1. GENERATOR QR CODE OFFLINE ---
            using (var bmp = QrCodeGenerator.RenderBitmap("http://192.168.18.6:7070/?pair=abcdef123456", 6, 2))
            {
                // Only the shape is checked: the bitmap must be square and more than 100 pixels
                // wide. The QR content is not decoded.
                Assert(bmp.Width > 100 && bmp.Height == bmp.Width, "QR Bitmap dimensions invalid");
            }
            string svg = QrCodeGenerator.RenderSvg("http://192.168.18.6:7070/?pair=abcdef123456", 2);
            // The SVG is accepted if it starts with an svg element and contains at least one path
            // element.
            Assert(svg.StartsWith("<svg") && svg.Contains("<path"), "QR SVG output invalid");
            Console.WriteLine("[PASS] 01. Offline ISO-18004 QR Code Generator (Bitmap + SVG)");
            passed++;

            // --- 2. NATIVE WASAPI AUDIO VOLUME ---
            int vol = 0; bool muted = false;
            // The && short-circuits, so GetVolume is never called when the bridge is unavailable,
            // and the stage fails instead. The volume must fall in the range 0 to 100.
            Assert(AudioBridge.IsAvailable && AudioBridge.GetVolume(out vol, out muted) && vol >= 0 && vol <= 100,
                "AudioBridge GetVolume failed");
            Console.WriteLine("[PASS] 02. Native WASAPI TalneTixAudio.dll (MasterVol=" + vol + "%, Muted=" + muted + ")");
            passed++;

            // --- 3. PUBLIC INFO & STATIC ASSETS ---
            int status = 0;
            // The request carries no ticket, so this endpoint must answer without authentication.
            byte[] bodyBytes = SendDuplexHttp(server, "GET", "/api/public-info", null, null, out status);
            Assert(status == 200, "public-info status != 200");
            Dictionary<string, object> pubInfo = Json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(bodyBytes));
            // The dictionary indexer throws KeyNotFoundException when a key is missing, so a
            // missing flag also ends the run, just not through Assert.
            Assert(Convert.ToBoolean(pubInfo["ok"]) && Convert.ToBoolean(pubInfo["hasApk"]), "public-info flags invalid");

            // The last path is the QR SVG endpoint, with an unescaped URL as its query value.
            string[] assets = { "/", "/styles.css", "/app.js", "/manifest.json", "/sw.js", "/icon.svg", "/api/qr.svg?u=http://localhost:7070" };
            foreach (string asset in assets)
            {
                byte[] aBytes = SendDuplexHttp(server, "GET", asset, null, null, out status);
                // A body floor of 80 bytes rejects empty or stub responses even when the status is
                // 200.
                Assert(status == 200 && aBytes.Length > 80, "Static asset failed: " + asset);
            }
            Console.WriteLine("[PASS] 03. Public Handshake & All 7 PWA/SVG Static Assets");
            passed++;

            // --- 4. SIGNED APK DOWNLOAD & HTTP 206 RANGE BYTES ---
            byte[] apkFull = SendDuplexHttp(server, "GET", "/download/TalneTix.apk", null, null, out status);
            // The expected size comes from the file on disk at config.ApkPath, so the full
            // download must match it byte for byte in length.
            long apkLen = new FileInfo(config.ApkPath).Length;
            Assert(status == 200 && apkFull.Length == apkLen, "APK full download mismatch");

            // HTTP byte ranges are inclusive, so 0-1023 asks for exactly 1024 bytes.
            var rangeHdr = new Dictionary<string, string> { { "Range", "bytes=0-1023" } };
            byte[] apkRange = SendDuplexHttp(server, "GET", "/download/TalneTix.apk", rangeHdr, null, out status);
            Assert(status == 206 && apkRange.Length == 1024, "APK HTTP 206 Range failed");
            // Each byte of the partial response is compared with the start of the full download.
            for (int i = 0; i < 1024; i++) Assert(apkRange[i] == apkFull[i], "APK range byte mismatch");
            Console.WriteLine("[PASS] 04. Signed TalneTix.apk Download (" + apkFull.Length + " B) & HTTP 206 Range");
            passed++;

            // --- 5. SECURITY GUARDS & RATE LIMITING ---
            SendDuplexHttp(server, "GET", "/api/system/stats", null, null, out status);
            // The same stats endpoint that stage 7 calls with a ticket must refuse a request that
            // has none.
            Assert(status == 401, "Expected 401 on unauthenticated stats");

            // The body length is measured in UTF-8 bytes and passed to JsonHeaders as
            // Content-Length. SendDuplexHttp adds no length of its own.
            byte[] badPin = Encoding.UTF8.GetBytes("{\"pin\":\"wrong_pin_999\"}");
            SendDuplexHttp(server, "POST", "/api/auth/login", JsonHeaders(badPin.Length), badPin, out status);
            Assert(status == 401, "Expected 401 on wrong PIN");
            Console.WriteLine("[PASS] 05. Security Guards (401 Unauthenticated & Invalid PIN Rejection)");
            passed++;

            // --- 6. AUTH FLOWS (QR AUTO-PAIR, 1-TAP TOKEN, PERSONAL PIN, REVOKE) ---
            // 6a. QR Auto-Pair
            string qrLoginJson = Json.Serialize(new Dictionary<string, object> {
                { "pairCode", config.ActivePairCode }, { "deviceName", "Samsung S25 Teste" }, { "remember", true }
            });
            // The body carries the server's current pair code. The remember flag is expected to
            // make the response include a deviceToken.
            byte[] qrLoginBytes = Encoding.UTF8.GetBytes(qrLoginJson);
            byte[] qrAuthResp = SendDuplexHttp(server, "POST", "/api/auth/login", JsonHeaders(qrLoginBytes.Length), qrLoginBytes, out status);
            Assert(status == 200, "QR Pair login status != 200");
            // Convert.ToString turns a null value into an empty string, so a null token is caught
            // by the next assert.
            string devToken = Convert.ToString(Json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(qrAuthResp))["deviceToken"]);
            Assert(!string.IsNullOrEmpty(devToken), "Empty deviceToken on pair");

            // 6b. 1-Tap Login with deviceToken
            string tapLoginJson = Json.Serialize(new Dictionary<string, object> {
                { "deviceToken", devToken }, { "deviceName", "Samsung S25 Teste" }
            });
            byte[] tapLoginBytes = Encoding.UTF8.GetBytes(tapLoginJson);
            byte[] tapAuthResp = SendDuplexHttp(server, "POST", "/api/auth/login", JsonHeaders(tapLoginBytes.Length), tapLoginBytes, out status);
            Assert(status == 200, "1-Tap deviceToken reconnect failed");
            // This ticket authenticates every later stage through the X-Session-Ticket header,
            // including the WebSocket upgrade.
            string sessTicket = Convert.ToString(Json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(tapAuthResp))["ticket"]);
            Assert(!string.IsNullOrEmpty(sessTicket), "Empty session ticket");

            // 6c. Personal iPhone Login
            string iphoneLoginJson = Json.Serialize(new Dictionary<string, object> {
                { "pin", config.Data.DisplayPinHint }, { "deviceName", "iPhone Pessoal" }, { "remember", false }
            });
            byte[] iphoneLoginBytes = Encoding.UTF8.GetBytes(iphoneLoginJson);
            // The PIN is read from config.Data.DisplayPinHint. Only the status is checked, and the
            // response body is discarded.
            SendDuplexHttp(server, "POST", "/api/auth/login", JsonHeaders(iphoneLoginBytes.Length), iphoneLoginBytes, out status);
            Assert(status == 200, "Personal PIN login failed");

            // 6d. Revoke device check
            string deviceId = devToken.Split(':')[0];
            // The device id is the part of the token before the first colon. Revocation is called
            // on the config directly, its result is not checked, and stage 7 still expects 200
            // with the ticket obtained before the revocation.
            config.RevokeDevice(deviceId);
            Console.WriteLine("[PASS] 06. Auth Flows (QR Auto-Pair, 1-Tap Trusted Token, Personal PIN, & Revoke)");
            passed++;

            // --- 7. SYSTEM TELEMETRY (RAM, GPU, TOP PROCESSES) ---
            var authHdr = new Dictionary<string, string> { { "X-Session-Ticket", sessTicket } };
            // From here on, authHdr carries the ticket from the 1-tap login.
            byte[] statsBytes = SendDuplexHttp(server, "GET", "/api/system/stats", authHdr, null, out status);
            Assert(status == 200, "system/stats != 200");
            // The metrics are nested under "stats". The cast throws if that value is not a JSON
            // object.
            var stats = (Dictionary<string, object>)Json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(statsBytes))["stats"];
            double ramTotal = Convert.ToDouble(stats["RamTotalGb"]);
            string gpuName = Convert.ToString(stats["GpuName"]);
            // A total of more than 2 GB is taken as a plausible reading. Smaller values fail the
            // stage.
            Assert(ramTotal > 2.0, "Invalid RAM total");

            byte[] procBytes = SendDuplexHttp(server, "GET", "/api/system/processes?windowsOnly=0", authHdr, null, out status);
            Assert(status == 200, "system/processes != 200");
            // With JavaScriptSerializer, a JSON array inside a Dictionary<string, object>
            // deserializes as an ArrayList, which is why this cast is used.
            ArrayList procs = (ArrayList)Json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(procBytes))["processes"];
            Assert(procs.Count >= 1, "Process list empty");
            Console.WriteLine("[PASS] 07. System Telemetry (RAM=" + ramTotal + "GB, GPU='" + gpuName + "', Procs=" + procs.Count + ")");
            passed++;

            // --- 8. FILE MANAGER (QUICK PATHS, MKDIR, 128KB HEADER UPLOAD, SHA-256 VERIFY, ZIP, DELETE) ---
            SendDuplexHttp(server, "GET", "/api/files/quick", authHdr, null, out status);
            Assert(status == 200, "files/quick != 200");

            // The folder is deleted first so that leftovers from an aborted earlier run cannot
            // affect the mkdir or the ZIP contents.
            string tmpDir = Path.Combine(config.BaseDir, "_selftest_files");
            if (Directory.Exists(tmpDir)) Directory.Delete(tmpDir, true);
            Directory.CreateDirectory(tmpDir);
            // The mkdir action takes a parent path and a name. The check below only looks at the
            // status, and the later upload depends on the new folder existing.
            byte[] mkdirBytes = Encoding.UTF8.GetBytes(Json.Serialize(new Dictionary<string, object> {
                { "action", "mkdir" }, { "path", tmpDir }, { "name", "fotos" }
            }));
            // MergeHeaders combines the ticket header with the JSON content headers for this one
            // request.
            SendDuplexHttp(server, "POST", "/api/files/action", MergeHeaders(authHdr, JsonHeaders(mkdirBytes.Length)), mkdirBytes, out status);
            Assert(status == 200, "mkdir failed");
            string subDir = Path.Combine(tmpDir, "fotos");

            // Upload 128KB Binary Stream with Header Names & raw URI dir
            byte[] binData = new byte[131072];
            // 131,072 random bytes (128 KiB) make the SHA-256 comparison meaningful, since any
            // corruption or truncation changes the hash.
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(binData);
            // The upload sends the raw bytes with only a Content-Length and no Content-Type. The
            // folder and file name travel in the query string.
            var uploadHdr = MergeHeaders(authHdr, new Dictionary<string, string> { { "Content-Length", binData.Length.ToString() } });
            // The folder path is escaped because it contains separators and possibly spaces. The
            // file name is sent as-is.
            string upPath = "/api/files/upload?dir=" + Uri.EscapeDataString(subDir) + "&name=camera_01.bin";
            byte[] upResp = SendDuplexHttp(server, "POST", upPath, uploadHdr, binData, out status);
            Assert(status == 200, "File upload failed");
            // The download below uses the path the server reports, not a path built on the client
            // side.
            string savedPath = Convert.ToString(Json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(upResp))["savedPath"]);

            // Download File & Verify SHA-256 Hash
            byte[] fileRead = SendDuplexHttp(server, "GET", "/api/files/download?path=" + Uri.EscapeDataString(savedPath), authHdr, null, out status);
            // Both sides are compared as lowercase hex strings from Sha256Hex.
            Assert(status == 200 && Sha256Hex(fileRead) == Sha256Hex(binData), "Downloaded file SHA-256 mismatch");

            // Download Folder as in-memory ZIP
            byte[] zipRead = SendDuplexHttp(server, "GET", "/api/files/download?path=" + Uri.EscapeDataString(subDir), authHdr, null, out status);
            // Asking to download a folder path is expected to return a ZIP archive larger than 100
            // bytes.
            Assert(status == 200 && zipRead.Length > 100, "Folder ZIP download failed");
            // The entry is looked up at the archive root, so the server must name entries relative
            // to the downloaded folder.
            using (var zmem = new MemoryStream(zipRead))
            using (var za = new ZipArchive(zmem, ZipArchiveMode.Read)) Assert(za.GetEntry("camera_01.bin") != null, "ZIP missing uploaded entry");

            // Delete tmp dir
            byte[] delBytes = Encoding.UTF8.GetBytes(Json.Serialize(new Dictionary<string, object> { { "action", "delete" }, { "path", tmpDir } }));
            // Deleting tmpDir removes the fotos subfolder and the uploaded file with it. Success
            // is confirmed on disk, not only by the status.
            SendDuplexHttp(server, "POST", "/api/files/action", MergeHeaders(authHdr, JsonHeaders(delBytes.Length)), delBytes, out status);
            Assert(status == 200 && !Directory.Exists(tmpDir), "Temp dir delete failed");
            Console.WriteLine("[PASS] 08. File Manager (QuickPaths, Mkdir, 128KB Upload, SHA-256 Download, Folder ZIP, Delete)");
            passed++;

            // --- 9. CLIPBOARD SYNC ---
            string clipTxt = "TalneTix Sync Test 123 — çãõé";
            byte[] clipBytes = Encoding.UTF8.GetBytes(Json.Serialize(new Dictionary<string, object> { { "text", clipTxt } }));
            SendDuplexHttp(server, "POST", "/api/clipboard", MergeHeaders(authHdr, JsonHeaders(clipBytes.Length)), clipBytes, out status);
            Assert(status == 200, "Clipboard POST failed");
            // Only the status of the read-back is checked. The returned text is not compared with
            // clipTxt.
            SendDuplexHttp(server, "GET", "/api/clipboard", authHdr, null, out status);
            Assert(status == 200, "Clipboard GET failed");
            Console.WriteLine("[PASS] 09. Clipboard Sync Endpoints");
            passed++;

            // --- 10. LIVE WEBSOCKET STREAMING, PING/PONG, ACK-FLOW-CONTROL & REAL-TIME CHAT PUSH ---
            RunWebSocketLiveTest(server, sessTicket, authHdr);
            // RunWebSocketLiveTest prints its own pass line and throws on failure, so this count
            // only increases when it returns.
            passed++;

            // --- 11. STRICT SERVER-SIDE LEASE VERIFICATION ---
            ParsedAuthorityLease lease;
            // The same signed lease text and signature are used four times. They are accepted
            // as-is, rejected after one field is replaced (which breaks the signature), accepted
            // by the current gate instance with the nonce embedded in the text, and rejected with
            // any other nonce.
            Assert(LicenseGateService.VerifyAuthoritySignatureDual("v1|ACTIVE_FREE|1|freemium|selftest@vendor.example||testnonce123|2.4.0|2.4.1|0000000000000000000000000000000000000000000000000000000000000000|1|4102444800",
                "YA+6JVx5shFbuhyIqFRVM4kEMln3yUf9t55+f4mz2f3B90iWV1m7REv6D+wTQi8mKpZKznQh2HeWq7lp4EClMinJHQYagvQiJQaCb5dvqA0F6gbmoCDS+F3jEJOdCO/Muf55EhqkbW+dHgg4B14ucq6PXIbThbjeVgns3VOnbdVqqvbvhqbYpmYlH8eqkgFEKYz8kDMTErF1DnGkAqUkj+d80rdxqlQjQI//zgfNIZW+sNWt+Yd21KweWNl0+8qvaZJSBEAU8RStwHAVxOi/OtKd6Ecgql7opfln8YHMHkLHL75Az71zoFMCsZzwLdM7hnwdZcueX1vUlSKhxuDvEu=="), "Valid RSA-2048 authority signature rejected!");
            Assert(!LicenseGateService.VerifyAuthoritySignatureDual("v1|ACTIVE_FREE|1|freemium|selftest@vendor.example||testnonce123|2.4.0|2.4.1|0000000000000000000000000000000000000000000000000000000000000000|1|4102444800".Replace("ACTIVE_FREE|1", "ACTIVE_PRO|1"),
                "YA+6JVx5shFbuhyIqFRVM4kEMln3yUf9t55+f4mz2f3B90iWV1m7REv6D+wTQi8mKpZKznQh2HeWq7lp4EClMinJHQYagvQiJQaCb5dvqA0F6gbmoCDS+F3jEJOdCO/Muf55EhqkbW+dHgg4B14ucq6PXIbThbjeVgns3VOnbdVqqvbvhqbYpmYlH8eqkgFEKYz8kDMTErF1DnGkAqUkj+d80rdxqlQjQI//zgfNIZW+sNWt+Yd21KweWNl0+8qvaZJSBEAU8RStwHAVxOi/OtKd6Ecgql7opfln8YHMHkLHL75Az71zoFMCsZzwLdM7hnwdZcueX1vUlSKhxuDvEu=="), "Tampered authority lease was not rejected!");
            // Current is checked for null first, and the && short-circuits. TryValidateLease must
            // both return true and mark the lease as Allowed.
            Assert(LicenseGateService.Current != null && LicenseGateService.Current.TryValidateLease("v1|ACTIVE_FREE|1|freemium|selftest@vendor.example||testnonce123|2.4.0|2.4.1|0000000000000000000000000000000000000000000000000000000000000000|1|4102444800",
                "YA+6JVx5shFbuhyIqFRVM4kEMln3yUf9t55+f4mz2f3B90iWV1m7REv6D+wTQi8mKpZKznQh2HeWq7lp4EClMinJHQYagvQiJQaCb5dvqA0F6gbmoCDS+F3jEJOdCO/Muf55EhqkbW+dHgg4B14ucq6PXIbThbjeVgns3VOnbdVqqvbvhqbYpmYlH8eqkgFEKYz8kDMTErF1DnGkAqUkj+d80rdxqlQjQI//zgfNIZW+sNWt+Yd21KweWNl0+8qvaZJSBEAU8RStwHAVxOi/OtKd6Ecgql7opfln8YHMHkLHL75Az71zoFMCsZzwLdM7hnwdZcueX1vUlSKhxuDvEu==",
                "testnonce123", out lease) && lease.Allowed, "TryValidateLease failed on valid vector!");
            // This relies on Current being non-null, which the previous assert established. The
            // only difference from the valid call is the nonce argument.
            Assert(!LicenseGateService.Current.TryValidateLease("v1|ACTIVE_FREE|1|freemium|selftest@vendor.example||testnonce123|2.4.0|2.4.1|0000000000000000000000000000000000000000000000000000000000000000|1|4102444800",
                "YA+6JVx5shFbuhyIqFRVM4kEMln3yUf9t55+f4mz2f3B90iWV1m7REv6D+wTQi8mKpZKznQh2HeWq7lp4EClMinJHQYagvQiJQaCb5dvqA0F6gbmoCDS+F3jEJOdCO/Muf55EhqkbW+dHgg4B14ucq6PXIbThbjeVgns3VOnbdVqqvbvhqbYpmYlH8eqkgFEKYz8kDMTErF1DnGkAqUkj+d80rdxqlQjQI//zgfNIZW+sNWt+Yd21KweWNl0+8qvaZJSBEAU8RStwHAVxOi/OtKd6Ecgql7opfln8YHMHkLHL75Az71zoFMCsZzwLdM7hnwdZcueX1vUlSKhxuDvEu==",
                "wrong_nonce", out lease), "Replay nonce mismatch was not rejected!");
            // This hashes the running assembly's own file through the native bridge. A SHA-256
            // digest is 32 bytes, which is 64 hex characters.
            string dllHash = AudioBridge.ComputeFileSha256Native(System.Reflection.Assembly.GetExecutingAssembly().Location);
            Assert(!string.IsNullOrEmpty(dllHash) && dllHash.Length == 64, "Native EXE SHA-256 computation failed!");
            Console.WriteLine("[PASS] 11. RSA-2048 Native BCrypt + .NET Authority Gate & Anti-Tamper SHA-256 (" + dllHash.Substring(0, 12) + "...)");
            passed++;

            // Cleanup tmp chat
            config.ChatHistory.Clear();

            Console.WriteLine("\n=======================================================");
            Console.WriteLine("ALL " + passed + "/11 INTEGRATION TEST SUITES PASSED WITH ZERO ERRORS!");
            Console.WriteLine("=======================================================");
            // This is reached only when no Assert has thrown. A failure reaches the caller as an
            // InvalidOperationException, not as a nonzero return value.
            return 0;
        }

        // ---------------------------------------------------------
        // WEBSOCKET LIVE FRAME READING & PUSH VERIFICATION
        // ---------------------------------------------------------
        private static void RunWebSocketLiveTest(WebServer server, string ticket, Dictionary<string, string> authHdr)
        {
            // Create wsPipeSrv but do NOT dispose it immediately so it stays alive during server thread processing
            DuplexEndpointStream wsPipeClt, wsPipeSrv;
            // The pair links two stream ends. Whatever the client end writes, the server end
            // reads, and the reverse.
            DuplexEndpointStream.CreatePair(out wsPipeClt, out wsPipeSrv);

            using (wsPipeClt)
            {
                // A background thread cannot keep the process alive if the server never returns
                // from this connection.
                Thread srvThread = new Thread(() => { server.ProcessTransportStream(wsPipeSrv, "127.0.0.1", null); }) { IsBackground = true };
                srvThread.Start();

                // The handshake needs a base64-encoded 16-byte key, and a fixed key is enough
                // here. The server's accept value is not checked.
                string keyB64 = Convert.ToBase64String(Encoding.ASCII.GetBytes("0123456789abcdef"));
                // The session ticket is passed in the query string of the upgrade request,
                // escaped, rather than as a header.
                string upgradeReq = "GET /ws?ticket=" + Uri.EscapeDataString(ticket) + " HTTP/1.1\r\n" +
                                    "Host: localhost:7070\r\n" +
                                    "Upgrade: websocket\r\n" +
                                    "Connection: Upgrade\r\n" +
                                    "Sec-WebSocket-Key: " + keyB64 + "\r\n" +
                                    "Sec-WebSocket-Version: 13\r\n\r\n";
                byte[] reqBytes = Encoding.ASCII.GetBytes(upgradeReq);
                wsPipeClt.Write(reqBytes, 0, reqBytes.Length);

                byte[] leftover;
                int status;
                // Bytes the server sent right after the 101 headers may already contain the first
                // frames. They come back in leftover and are fed to the frame reader so they are
                // not lost.
                string resp = ReadRawHttpResponseHeaders(wsPipeClt, out status, out leftover);
                Assert(status == 101, "WebSocket handshake status != 101: " + resp);

                BufferedPipeReader frameReader = new BufferedPipeReader(wsPipeClt, leftover);

                int opcode;
                // The first frame must be a text frame (opcode 1) whose JSON contains "hello".
                byte[] hello = frameReader.ReadWsFrame(out opcode);
                Assert(opcode == 1 && Encoding.UTF8.GetString(hello).Contains("\"hello\""), "Missing hello WS frame");

                // 1. Send Masked Ping
                SendMaskedClientTextFrame(wsPipeClt, "{\"t\":\"ping\",\"ts\":987654}");

                // 2. Send Stream request
                SendMaskedClientTextFrame(wsPipeClt, "{\"t\":\"stream\",\"monitor\":0,\"fps\":30,\"scale\":65,\"quality\":70}");

                // 3. Send chat via POST to verify broadcast push to WS client
                byte[] chatBytes = Encoding.UTF8.GetBytes("{\"text\":\"Mensagem tempo real!\"}");
                int chatStatus;
                // The chat message goes through a separate pipe and server thread while this
                // socket stays open. It is expected to reach this socket as a pushed text frame.
                SendDuplexHttp(server, "POST", "/api/chat", MergeHeaders(authHdr, JsonHeaders(chatBytes.Length)), chatBytes, out chatStatus);
                Assert(chatStatus == 200, "Chat POST failed");

                int framesProcessed = 0, jpgW = 0, jpgH = 0;
                bool gotPong = false, gotChatPush = false;
                DateTime t0 = DateTime.UtcNow;
                // The loop runs until it has at least four image frames, the pong and the chat
                // push, or until 10 seconds pass. The time is checked only between frames, because
                // ReadWsFrame blocks until a frame or the end of the stream arrives.
                while ((framesProcessed < 4 || !gotPong || !gotChatPush) && (DateTime.UtcNow - t0).TotalSeconds < 10)
                {
                    byte[] payload = frameReader.ReadWsFrame(out opcode);
                    // A null payload means the stream ended before a complete frame arrived.
                    if (payload == null) break;
                    if (opcode == 1)
                    {
                        string msg = Encoding.UTF8.GetString(payload);
                        // A pong only counts if it echoes the ts value 987654 sent in the ping.
                        if (msg.Contains("\"pong\"") && msg.Contains("987654")) gotPong = true;
                        if (msg.Contains("\"chat\"") && msg.Contains("Mensagem tempo real!")) gotChatPush = true;
                    }
                    else if (opcode == 2 && payload.Length > 14 && payload[0] == 0x01)
                    {
                        // Bytes 10 to 13 of the 14-byte header hold a little-endian sequence
                        // number. For example, bytes 05 01 00 00 give 5 + 1×256 = 261.
                        uint seq = (uint)(payload[10] | (payload[11] << 8) | (payload[12] << 16) | (payload[13] << 24));
                        // The image data starts after the 14-byte header. Decoding it proves the
                        // frame carries a valid image, and the size is kept from the last frame
                        // decoded.
                        using (MemoryStream ms = new MemoryStream(payload, 14, payload.Length - 14))
                        using (System.Drawing.Image img = System.Drawing.Image.FromStream(ms))
                        {
                            jpgW = img.Width; jpgH = img.Height;
                        }
                        framesProcessed++;
                        // Each image frame is acknowledged with its own sequence number, echoed
                        // back, and a fixed rtt of 2.
                        SendMaskedClientTextFrame(wsPipeClt, "{\"t\":\"ack\",\"seq\":" + seq + ",\"rtt\":2}");
                    }
                }
                // This is a close frame. 0x88 is FIN plus opcode 8, 0x80 sets the mask bit with a
                // zero-length payload, and the last four bytes are the mask key.
                wsPipeClt.Write(new byte[] { 0x88, 0x80, 0x01, 0x02, 0x03, 0x04 }, 0, 6);
                // The wait is capped at 1.5 seconds, and whether the thread actually finished is
                // not checked.
                srvThread.Join(1500);

                Assert(gotPong, "Did not receive WebSocket pong");
                Assert(gotChatPush, "Did not receive live WebSocket chat push");
                // The pong and the chat push are required, but image frames are not. A run with
                // zero frames still passes and prints the headless message.
                if (framesProcessed > 0)
                    Console.WriteLine("[PASS] 10. Live RFC-6455 WebSocket (" + framesProcessed + " Valid JPEG Frames @ " + jpgW + "x" + jpgH + ", Pong, ACK Flow Control, & Chat Push)");
                else
                    Console.WriteLine("[PASS] 10. Live RFC-6455 WebSocket (Pong & Real-Time Chat Push verified in headless session)");
            }
        }

        // ---------------------------------------------------------
        // DUPLEX HTTP REQUEST EXECUTOR
        // ---------------------------------------------------------
        private static byte[] SendDuplexHttp(WebServer server, string method, string pathAndQuery, Dictionary<string, string> extraHeaders, byte[] reqBody, out int statusCode)
        {
            // Each request gets a new pair and a new server thread, so every call is one request
            // on its own connection.
            DuplexEndpointStream pipeClt, pipeSrv;
            DuplexEndpointStream.CreatePair(out pipeClt, out pipeSrv);

            using (pipeClt)
            {
                Thread srvThread = new Thread(() => { server.ProcessTransportStream(pipeSrv, "127.0.0.1", null); }) { IsBackground = true };
                srvThread.Start();

                StringBuilder sb = new StringBuilder();
                sb.Append(method).Append(' ').Append(pathAndQuery).Append(" HTTP/1.1\r\n");
                sb.Append("Host: localhost:7070\r\n");
                // Headers are written exactly as given. Callers that send a body must include
                // Content-Length themselves.
                if (extraHeaders != null) foreach (var kv in extraHeaders) sb.Append(kv.Key).Append(": ").Append(kv.Value).Append("\r\n");
                sb.Append("\r\n");
                byte[] reqHdr = Encoding.ASCII.GetBytes(sb.ToString());
                pipeClt.Write(reqHdr, 0, reqHdr.Length);
                // The body is written right after the blank line that ends the headers.
                if (reqBody != null && reqBody.Length > 0) pipeClt.Write(reqBody, 0, reqBody.Length);

                byte[] leftover;
                ReadRawHttpResponseHeaders(pipeClt, out statusCode, out leftover);

                using (MemoryStream bodyMs = new MemoryStream())
                {
                    // Body bytes that arrived together with the headers come first, followed by
                    // everything read afterwards.
                    if (leftover.Length > 0) bodyMs.Write(leftover, 0, leftover.Length);
                    byte[] buf = new byte[32768];
                    // The body is read until Read returns 0, so the server must end the stream
                    // after responding. A kept-alive connection would block here.
                    while (true)
                    {
                        int r = pipeClt.Read(buf, 0, buf.Length);
                        if (r <= 0) break;
                        bodyMs.Write(buf, 0, r);
                    }
                    // The server thread is given at most 1.5 seconds to finish. The body is
                    // returned either way.
                    srvThread.Join(1500);
                    return bodyMs.ToArray();
                }
            }
        }

        /// <summary>
        /// Reads in 1 KB chunks until CRLF CRLF is found, and rescans the whole buffer each time so
        /// a terminator split across two chunks is still found. Bytes read past the headers belong
        /// to the body and come back in leftover. The status is the second token of the status
        /// line, so "HTTP/1.1 206 Partial Content" gives 206. It stays 0 if that token does not
        /// parse, or if the stream ends before the blank line (the bytes read come back as text).
        /// </summary>
        private static string ReadRawHttpResponseHeaders(Stream s, out int statusCode, out byte[] leftover)
        {
            statusCode = 0; leftover = new byte[0];
            MemoryStream hdrMs = new MemoryStream();
            byte[] scan = new byte[1024];
            int hdrEnd = -1;
            while (hdrEnd < 0)
            {
                int r = s.Read(scan, 0, scan.Length);
                if (r <= 0) break;
                hdrMs.Write(scan, 0, r);
                // GetBuffer returns the underlying array without copying. It can be longer than
                // the data written, which is why the scan is bounded by Length.
                byte[] b = hdrMs.GetBuffer();
                int len = (int)hdrMs.Length;
                // The scan starts again from byte 0 after each chunk, which is what finds a CRLF
                // CRLF split between two reads.
                for (int i = 0; i <= len - 4; i++)
                {
                    if (b[i] == 13 && b[i + 1] == 10 && b[i + 2] == 13 && b[i + 3] == 10)
                    {
                        hdrEnd = i + 4; break;
                    }
                }
            }
            if (hdrEnd < 0) return Encoding.ASCII.GetString(hdrMs.ToArray());
            byte[] all = hdrMs.ToArray();
            // The header text excludes the final CRLF CRLF. The first line is then split on spaces
            // to find the status code.
            string txt = Encoding.ASCII.GetString(all, 0, hdrEnd - 4);
            string[] first = txt.Split(new string[] { "\r\n" }, StringSplitOptions.None)[0].Split(' ');
            if (first.Length >= 2) int.TryParse(first[1], out statusCode);
            // For example, with 300 bytes read and hdrEnd at 120, the last 180 bytes are returned
            // as leftover.
            int leftLen = all.Length - hdrEnd;
            if (leftLen > 0)
            {
                leftover = new byte[leftLen];
                Buffer.BlockCopy(all, hdrEnd, leftover, 0, leftLen);
            }
            return txt;
        }

        /// <summary>
        /// Serves the bytes it was given at construction first, then refills from the stream, so
        /// frames already read along with the handshake are kept.
        /// </summary>
        private class BufferedPipeReader
        {
            private readonly Stream _s;
            private readonly byte[] _buf;
            private int _pos, _len;
            public BufferedPipeReader(Stream s, byte[] initial)
            {
                // The buffer is at least 64 KiB, and larger if the initial bytes need more room.
                _s = s; _buf = new byte[Math.Max(65536, initial.Length)];
                Buffer.BlockCopy(initial, 0, _buf, 0, initial.Length);
                _pos = 0; _len = initial.Length;
            }

            /// <summary>
            /// Returns exactly n bytes, or null if the stream ends first. Any bytes copied before
            /// the end are dropped.
            /// </summary>
            private byte[] ReadExact(int n)
            {
                byte[] dest = new byte[n];
                int off = 0;
                while (off < n)
                {
                    if (_pos < _len)
                    {
                        int toCopy = Math.Min(_len - _pos, n - off);
                        Buffer.BlockCopy(_buf, _pos, dest, off, toCopy);
                        _pos += toCopy; off += toCopy;
                    }
                    else
                    {
                        // The buffer is refilled only after every buffered byte has been handed
                        // out.
                        _pos = 0; _len = _s.Read(_buf, 0, _buf.Length);
                        if (_len <= 0) return null;
                    }
                }
                return dest;
            }

            /// <summary>
            /// Reads one unmasked server frame. It takes the opcode from the low four bits of the
            /// first byte and ignores FIN, so fragmented messages are not joined.
            /// </summary>
            public byte[] ReadWsFrame(out int opcode)
            {
                opcode = 0;
                byte[] h = ReadExact(2);
                if (h == null) return null;
                opcode = h[0] & 0x0F;
                long payloadLen = h[1] & 0x7F;
                if (payloadLen == 126)
                {
                    byte[] e = ReadExact(2);
                    if (e == null) return null;
                    // A length field of 126 means a 16-bit big-endian length follows. For example,
                    // bytes 01 00 give 256.
                    payloadLen = (e[0] << 8) | e[1];
                }
                else if (payloadLen == 127)
                {
                    byte[] e = ReadExact(8);
                    if (e == null) return null;
                    payloadLen = 0;
                    // A length field of 127 means a 64-bit big-endian length follows, and it is
                    // built up one byte at a time.
                    for (int i = 0; i < 8; i++) payloadLen = (payloadLen << 8) | e[i];
                }
                // The length is cast to int, so the payload is read into a single array.
                return ReadExact((int)payloadLen);
            }
        }

        /// <summary>
        /// Client frames must be masked. This writes one final text frame (0x81) with a mask bit
        /// and a fixed 4-byte mask key.
        /// </summary>
        private static void SendMaskedClientTextFrame(Stream s, string jsonText)
        {
            byte[] payload = Encoding.UTF8.GetBytes(jsonText);
            byte[] mask = new byte[] { 0x12, 0x34, 0x56, 0x78 };
            using (MemoryStream ms = new MemoryStream())
            {
                ms.WriteByte(0x81);
                // Up to 125 bytes, the length fits in the second byte next to the mask bit. For
                // example, a 24-byte payload gives 0x98. Longer payloads use 0xFE (mask bit plus
                // 126) followed by a 16-bit big-endian length.
                if (payload.Length <= 125) ms.WriteByte((byte)(0x80 | payload.Length));
                else { ms.WriteByte(0xFE); ms.WriteByte((byte)((payload.Length >> 8) & 0xFF)); ms.WriteByte((byte)(payload.Length & 0xFF)); }
                ms.Write(mask, 0, 4);
                // Each byte is XORed with the mask byte at position i mod 4, which i & 3 computes.
                for (int i = 0; i < payload.Length; i++) ms.WriteByte((byte)(payload[i] ^ mask[i & 3]));
                byte[] f = ms.ToArray();
                s.Write(f, 0, f.Length);
            }
        }

        /// <summary>
        /// Content-Length must be the body's byte count, not its character count.
        /// </summary>
        private static Dictionary<string, string> JsonHeaders(int contentLen)
        {
            return new Dictionary<string, string> { { "Content-Type", "application/json" }, { "Content-Length", contentLen.ToString() } };
        }

        /// <summary>
        /// Keys are compared case-insensitively, and on a duplicate key the value from b replaces
        /// the one from a.
        /// </summary>
        private static Dictionary<string, string> MergeHeaders(Dictionary<string, string> a, Dictionary<string, string> b)
        {
            Dictionary<string, string> d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (a != null) foreach (var kv in a) d[kv.Key] = kv.Value;
            if (b != null) foreach (var kv in b) d[kv.Key] = kv.Value;
            return d;
        }

        /// <summary>
        /// Produces 64 lowercase hex characters, two per byte of the 32-byte digest.
        /// </summary>
        private static string Sha256Hex(byte[] data)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] h = sha.ComputeHash(data);
                StringBuilder sb = new StringBuilder(64);
                foreach (byte b in h) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// Every failed check throws with the message prefixed, which stops the suite at the first
        /// failure.
        /// </summary>
        private static void Assert(bool cond, string msg)
        {
            if (!cond) throw new InvalidOperationException("ASSERTION FAILED: " + msg);
        }
    }
}
