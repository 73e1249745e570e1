using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace TorleZa
{
    /// <summary>
    /// The host's HTTP and WebSocket server: one request per connection, one thread per
    /// connection. The same code serves TCP clients and the self-test's in-process pipes.
    ///
    /// Routes (JSON bodies; errors are {"ok":false,"error":"..."}):
    ///   public: GET /api/public-info, the web client files, GET /api/qr.svg?u=, GET /download/TalneTix.apk
    ///   POST /api/auth/login {pin | pairCode | deviceToken, deviceName, remember} -> {ok, ticket, deviceToken?}
    ///   with a ticket (header X-Session-Ticket or ?ticket=):
    ///     GET /api/system/stats -> {ok, stats}; GET /api/system/processes?filter=&amp;windowsOnly=0|1 -> {ok, processes}
    ///     POST /api/system/kill {pid}
    ///     GET /api/files/quick -> {ok, paths}; GET /api/files/list?path= -> {ok, path, parent, entries}
    ///     POST /api/files/upload?dir=&amp;name= (raw body) -> {ok, savedPath}; GET /api/files/download?path=
    ///     POST /api/files/action {action: mkdir (path, name) | delete (path) | open (path)}
    ///     GET|POST /api/clipboard {text}; GET /api/chat -> {ok, messages}; POST /api/chat {text}
    /// WebSocket GET /ws?ticket=:
    ///   server: {"t":"hello",host,deskId,sessionId,monitors,allowInput,allowAudio,allowFiles,allowClipboard,
    ///           allowSystemActions,volume,muted,chat}, {"t":"pong",ts}, {"t":"chat",id,sender,text,time}
    ///   client: {"t":"ping",ts}, {"t":"stream",monitor,fps,scale,quality}, {"t":"ack",seq,rtt},
    ///           {"t":"mouse","a":"move|down|up|wheel",x,y (0..1),"b":"left|right|middle",d (wheel delta)},
    ///           {"t":"key",vk,down}, {"t":"audio",on}, {"t":"volume",v (0..100),mute}
    ///   binary from the server: 0x01 video (see SendFrame), 0x02 then PCM 16-bit LE, 48 kHz, stereo.
    /// </summary>
    public class WebServer : IDisposable
    {
        /// <summary>A session gets no new frame while this many sent frames are unacknowledged.</summary>
        private const int MaxUnackedFrames = 3;
        private const string WsGuid = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";

        private static readonly Dictionary<string, string> StaticFiles = new Dictionary<string, string>
        {
            { "/", "index.html" }, { "/index.html", "index.html" }, { "/styles.css", "styles.css" }, { "/app.js", "app.js" },
            { "/manifest.json", "manifest.json" }, { "/sw.js", "sw.js" }, { "/icon.svg", "icon.svg" }
        };

        private static readonly Dictionary<string, string> ContentTypes = new Dictionary<string, string>
        {
            { ".html", "text/html; charset=utf-8" }, { ".css", "text/css; charset=utf-8" }, { ".js", "application/javascript; charset=utf-8" },
            { ".json", "application/json; charset=utf-8" }, { ".svg", "image/svg+xml" }
        };

        private readonly ConfigManager _config;
        private readonly VideoStreamEngine _streamer;
        private readonly UiInteractionService _ui;
        private readonly SystemServices _sys;
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer { MaxJsonLength = 32 * 1024 * 1024 };
        private readonly HashSet<string> _streamingIds = new HashSet<string>();
        private readonly object _audioLock = new object();
        private TcpListener _listener;
        private Thread _audioThread;
        private volatile bool _running;

        public readonly ConcurrentDictionary<string, ConnectedSession> Sessions = new ConcurrentDictionary<string, ConnectedSession>();
        public event Action OnSessionsChanged;
        /// <summary>Asked with (device name, ip) when screen approval is on; true lets the login in.</summary>
        public Func<string, string, bool> OnApprovalRequested;

        public WebServer(ConfigManager config, VideoStreamEngine streamer, UiInteractionService interaction, SystemServices sys)
        {
            _config = config;
            _streamer = streamer;
            _ui = interaction;
            _sys = sys;
        }

        public void Start()
        {
            StartPipeOnly();
            _listener = new TcpListener(IPAddress.Any, _config.Data.Port);
            _listener.Start();
            new Thread(AcceptLoop) { IsBackground = true, Name = "TalneTixHttpAccept" }.Start();
        }

        /// <summary>Everything Start prepares except the TCP listener.</summary>
        public void StartPipeOnly()
        {
            if (_running) return;
            _running = true;
            _streamer.OnFrameReady += BroadcastFrame;
            _config.OnChatAdded += BroadcastChat;
        }

        private void AcceptLoop()
        {
            while (_running)
            {
                try
                {
                    TcpClient client = _listener.AcceptTcpClient();
                    client.NoDelay = true;
                    string ip = ((IPEndPoint)client.Client.RemoteEndPoint).Address.ToString();
                    new Thread(() => { using (client) ProcessTransportStream(client.GetStream(), ip, null); }) { IsBackground = true }.Start();
                }
                catch { if (!_running) return; }
            }
        }

        /// <summary>
        /// Serves one connection: a single HTTP request, or a WebSocket session until it closes.
        /// With a certificate the connection is TLS. The stream is closed when done.
        /// </summary>
        public void ProcessTransportStream(Stream stream, string remoteIp, X509Certificate2 certificate)
        {
            try
            {
                if (certificate != null)
                {
                    SslStream ssl = new SslStream(stream, false);
                    ssl.AuthenticateAsServer(certificate);
                    stream = ssl;
                }
                HttpRequest req = HttpRequest.Read(stream);
                if (req != null) Route(req, stream, remoteIp);
            }
            catch (Exception ex)
            {
                try { SendJson(stream, 500, Error(ex.Message)); } catch { }
            }
            finally
            {
                try { stream.Dispose(); } catch { }
            }
        }

        // ------------------------------------------------------------
        // HTTP
        // ------------------------------------------------------------

        private sealed class HttpRequest
        {
            public string Method, Path;
            public readonly Dictionary<string, string> Query = new Dictionary<string, string>();
            public readonly Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            public Stream Body;
            public long ContentLength;

            /// <summary>Reads the header block byte by byte, so the body stays in the stream.</summary>
            public static HttpRequest Read(Stream s)
            {
                MemoryStream head = new MemoryStream();
                int b, state = 0;
                while (state < 4 && (b = s.ReadByte()) >= 0)
                {
                    head.WriteByte((byte)b);
                    state = (b == (state % 2 == 0 ? 13 : 10)) ? state + 1 : (b == 13 ? 1 : 0);
                }
                if (state < 4) return null;
                string[] lines = Encoding.UTF8.GetString(head.ToArray()).Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                string[] first = lines[0].Split(' ');
                if (first.Length < 2) return null;
                HttpRequest r = new HttpRequest { Method = first[0].ToUpperInvariant(), Body = s };
                string target = first[1];
                int q = target.IndexOf('?');
                r.Path = q >= 0 ? target.Substring(0, q) : target;
                if (q >= 0)
                    foreach (string pair in target.Substring(q + 1).Split('&'))
                    {
                        if (pair.Length == 0) continue;
                        int eq = pair.IndexOf('=');
                        r.Query[Unescape(eq >= 0 ? pair.Substring(0, eq) : pair)] = eq >= 0 ? Unescape(pair.Substring(eq + 1)) : "";
                    }
                for (int i = 1; i < lines.Length; i++)
                {
                    int c = lines[i].IndexOf(':');
                    if (c > 0) r.Headers[lines[i].Substring(0, c).Trim()] = lines[i].Substring(c + 1).Trim();
                }
                long.TryParse(r.Header("Content-Length"), out r.ContentLength);
                return r;
            }

            private static string Unescape(string s) { return Uri.UnescapeDataString(s.Replace('+', ' ')); }

            public string Header(string name) { string v; return Headers.TryGetValue(name, out v) ? v : ""; }
            public string Q(string name) { string v; return Query.TryGetValue(name, out v) ? v : ""; }

            public byte[] ReadBody()
            {
                byte[] buf = new byte[ContentLength];
                int off = 0, n;
                while (off < buf.Length && (n = Body.Read(buf, off, buf.Length - off)) > 0) off += n;
                return buf;
            }
        }

        private void Route(HttpRequest req, Stream s, string ip)
        {
            string path = req.Path;
            string file;
            if (req.Method == "GET" && StaticFiles.TryGetValue(path, out file)) { ServeWebFile(s, file); return; }
            if (path == "/api/public-info")
            {
                SendJson(s, 200, new Dictionary<string, object> {
                    { "ok", true }, { "hasApk", File.Exists(_config.ApkPath) }, { "hostName", _config.Data.DeviceNickname },
                    { "deskId", _config.Data.DeskId }, { "requiresPassword", _config.Data.RequireCustomPassword },
                    { "version", LicenseGateService.AppVersion } });
                return;
            }
            if (path == "/api/qr.svg")
            {
                SendBytes(s, 200, "image/svg+xml", Encoding.UTF8.GetBytes(QrCodeGenerator.RenderSvg(req.Q("u"), 2)), null);
                return;
            }
            if (path == "/download/TalneTix.apk") { ServeFile(s, _config.ApkPath, "application/vnd.android.package-archive", req.Header("Range")); return; }
            if (path == "/api/auth/login" && req.Method == "POST") { HandleLogin(req, s, ip); return; }
            if (!path.StartsWith("/api/") && path != "/ws") { SendJson(s, 404, Error("Recurso não encontrado.")); return; }

            // Everything below needs a valid session ticket and an open licence gate.
            string ticket = req.Header("X-Session-Ticket");
            if (ticket.Length == 0) ticket = req.Q("ticket");
            string deviceId, deviceName, reason;
            if (!_config.ValidateSessionTicket(ticket, out deviceId, out deviceName))
            {
                SendJson(s, 401, Error("Sessão inválida ou expirada. Entre novamente."));
                return;
            }
            if (!GateAllows(out reason)) { SendJson(s, 403, Error(reason)); return; }

            if (path == "/ws") { RunWebSocket(req, s, ip, deviceName); return; }
            HandleApi(req, s, path, deviceName);
        }

        private void HandleApi(HttpRequest req, Stream s, string path, string deviceName)
        {
            bool post = req.Method == "POST";
            Dictionary<string, object> body = post && !path.StartsWith("/api/files/upload") ? ReadJson(req) : null;
            var d = _config.Data;

            if (path == "/api/system/stats") { SendOk(s, "stats", _sys.GetSystemStats()); return; }
            if (path == "/api/system/processes") { SendOk(s, "processes", _sys.ListProcesses(req.Q("filter"), req.Q("windowsOnly") == "1")); return; }
            if (path == "/api/system/kill" && post)
            {
                if (!d.AllowSystemActions) { SendJson(s, 403, Error("Ações do sistema desativadas neste PC.")); return; }
                bool ok = _sys.TerminateProcess(Convert.ToInt32(Get(body, "pid")));
                SendJson(s, ok ? 200 : 400, ok ? Ok() : Error("Não foi possível finalizar o processo."));
                return;
            }
            if (path.StartsWith("/api/files/"))
            {
                if (!d.AllowFiles) { SendJson(s, 403, Error("Acesso a arquivos desativado neste PC.")); return; }
                HandleFiles(req, s, path, body);
                return;
            }
            if (path == "/api/clipboard")
            {
                if (!d.AllowClipboard) { SendJson(s, 403, Error("Área de transferência desativada neste PC.")); return; }
                if (!post) { SendOk(s, "text", SystemServices.GetClipboardTextSafe()); return; }
                bool ok = SystemServices.SetClipboardTextSafe(Get(body, "text") as string ?? "");
                SendJson(s, ok ? 200 : 500, ok ? Ok() : Error("Não foi possível alterar a área de transferência."));
                return;
            }
            if (path == "/api/chat")
            {
                if (!post) { lock (_config.ChatHistory) SendOk(s, "messages", _config.ChatHistory.ToList()); return; }
                string text = (Get(body, "text") as string ?? "").Trim();
                if (text.Length == 0) { SendJson(s, 400, Error("Mensagem vazia.")); return; }
                SendOk(s, "message", _config.AddChat(deviceName, text));
                return;
            }
            SendJson(s, 404, Error("Recurso não encontrado."));
        }

        private void HandleFiles(HttpRequest req, Stream s, string path, Dictionary<string, object> body)
        {
            if (path == "/api/files/quick") { SendOk(s, "paths", _sys.GetQuickPaths()); return; }
            if (path == "/api/files/list")
            {
                string resolved, parent;
                List<FileEntryDto> entries = _sys.ListDirectory(req.Q("path"), out resolved, out parent);
                SendJson(s, 200, new Dictionary<string, object> { { "ok", true }, { "path", resolved }, { "parent", parent }, { "entries", entries } });
                return;
            }
            if (path == "/api/files/upload" && req.Method == "POST")
            {
                string target = Path.Combine(req.Q("dir"), Path.GetFileName(req.Q("name")));
                using (FileStream fs = new FileStream(target, FileMode.Create, FileAccess.Write))
                {
                    byte[] buf = new byte[65536];
                    long left = req.ContentLength;
                    int n;
                    while (left > 0 && (n = req.Body.Read(buf, 0, (int)Math.Min(buf.Length, left))) > 0) { fs.Write(buf, 0, n); left -= n; }
                }
                _config.AddAudit("INFO", "Arquivo recebido do celular: " + target);
                SendOk(s, "savedPath", target);
                return;
            }
            if (path == "/api/files/download")
            {
                string target = req.Q("path");
                if (!Directory.Exists(target)) { ServeFile(s, target, "application/octet-stream", null); return; }
                string zip = _sys.CreateTempZipForDirectory(target);
                try { ServeFile(s, zip, "application/zip", null, new DirectoryInfo(target).Name + ".zip"); }
                finally { try { File.Delete(zip); } catch { } }
                return;
            }
            if (path == "/api/files/action" && req.Method == "POST")
            {
                string action = Get(body, "action") as string, target = Get(body, "path") as string ?? "";
                if (action == "mkdir") Directory.CreateDirectory(Path.Combine(target, Path.GetFileName(Get(body, "name") as string ?? "")));
                else if (action == "delete")
                {
                    if (Directory.Exists(target)) Directory.Delete(target, true); else File.Delete(target);
                    _config.AddAudit("WARN", "Item apagado pelo celular: " + target);
                }
                else if (action != "open" || !_sys.OpenLocalItem(target)) { SendJson(s, 400, Error("Ação inválida ou não concluída.")); return; }
                SendJson(s, 200, Ok());
                return;
            }
            SendJson(s, 404, Error("Recurso não encontrado."));
        }

        private void HandleLogin(HttpRequest req, Stream s, string ip)
        {
            string reason;
            if (!_config.CheckRateLimit(ip)) { SendJson(s, 429, Error("Muitas tentativas. Aguarde alguns minutos e tente novamente.")); return; }
            if (!GateAllows(out reason)) { SendJson(s, 403, Error(reason)); return; }

            Dictionary<string, object> body = ReadJson(req);
            string token = Get(body, "deviceToken") as string, pairCode = Get(body, "pairCode") as string;
            string name = (Get(body, "deviceName") as string ?? "").Trim();
            if (name.Length == 0) name = "Celular";
            bool remember = Get(body, "remember") as bool? == true;

            PairedDevice device = null;
            string via, fail = null;
            if (!string.IsNullOrEmpty(token))
            {
                via = "dispositivo confiável";
                device = _config.AuthenticateDeviceToken(token, ip);
                if (device == null) fail = "Dispositivo não reconhecido. Entre novamente com o PIN.";
                else name = device.Name;
            }
            else if (!string.IsNullOrEmpty(pairCode))
            {
                via = "link/QR Code";
                if (!_config.VerifyPairCode(pairCode)) fail = "Link de acesso inválido ou renovado. Peça um novo QR Code.";
            }
            else
            {
                via = "PIN";
                if (!_config.VerifyPassword(Get(body, "pin") as string)) fail = "PIN ou senha incorretos.";
            }
            if (fail != null)
            {
                _config.RecordFailedLogin(ip);
                SendJson(s, 401, Error(fail));
                return;
            }

            if (device == null && _config.Data.RequireScreenApproval)
            {
                Func<string, string, bool> ask = OnApprovalRequested;
                if (ask == null || !ask(name, ip))
                {
                    _config.AddAudit("WARN", "Acesso recusado no PC: " + name + " (" + ip + ")");
                    SendJson(s, 403, Error("Acesso recusado no computador."));
                    return;
                }
            }

            Dictionary<string, object> res = Ok();
            if (device == null && remember) res["deviceToken"] = _config.PairDevice(name, ip, out device);
            res["ticket"] = _config.IssueSessionTicket(device != null ? device.Id : "guest-" + ConfigManager.RandomHex(4), name, ip);
            res["hostName"] = _config.Data.DeviceNickname;
            res["deskId"] = _config.Data.DeskId;
            _config.AddAudit("SECURITY", "Acesso autorizado: " + name + " (" + ip + ") via " + via);
            SendJson(s, 200, res);
        }

        /// <summary>Fail-closed: without a licence gate nothing connects.</summary>
        private static bool GateAllows(out string reason)
        {
            reason = "Verificação de licença indisponível.";
            LicenseGateService gate = LicenseGateService.Current;
            return gate != null && gate.AllowConnections(out reason);
        }

        private void ServeWebFile(Stream s, string name)
        {
            string disk = Path.Combine(_config.WebRoot, name);
            byte[] bytes = File.Exists(disk) ? File.ReadAllBytes(disk) : ResourceLoader.ReadEmbeddedBytes(name);
            if (bytes == null) { SendJson(s, 404, Error("Recurso não encontrado.")); return; }
            SendBytes(s, 200, ContentTypes[Path.GetExtension(name)], bytes, null);
        }

        /// <summary>Sends a file, or the part a "bytes=a-b" range asks for with 206.</summary>
        private void ServeFile(Stream s, string path, string contentType, string range, string downloadName = null)
        {
            if (!File.Exists(path)) { SendJson(s, 404, Error("Arquivo não encontrado.")); return; }
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                long total = fs.Length, start = 0, end = total - 1;
                int status = 200;
                var headers = new Dictionary<string, string> {
                    { "Accept-Ranges", "bytes" },
                    { "Content-Disposition", "attachment; filename=\"" + (downloadName ?? Path.GetFileName(path)) + "\"" } };
                if (!string.IsNullOrEmpty(range) && range.StartsWith("bytes="))
                {
                    string[] parts = range.Substring(6).Split('-');
                    if (parts[0].Length > 0) { start = long.Parse(parts[0]); if (parts[1].Length > 0) end = Math.Min(end, long.Parse(parts[1])); }
                    else start = Math.Max(0, total - long.Parse(parts[1]));
                    if (start > end) { SendBytes(s, 416, "text/plain", new byte[0], new Dictionary<string, string> { { "Content-Range", "bytes */" + total } }); return; }
                    status = 206;
                    headers["Content-Range"] = "bytes " + start + "-" + end + "/" + total;
                }
                WriteHead(s, status, contentType, end - start + 1, headers);
                fs.Position = start;
                byte[] buf = new byte[65536];
                long left = end - start + 1;
                int n;
                while (left > 0 && (n = fs.Read(buf, 0, (int)Math.Min(buf.Length, left))) > 0) { s.Write(buf, 0, n); left -= n; }
            }
        }

        private static void WriteHead(Stream s, int status, string contentType, long length, Dictionary<string, string> headers)
        {
            StringBuilder sb = new StringBuilder("HTTP/1.1 " + status + " " + StatusText(status) + "\r\n");
            sb.Append("Content-Type: ").Append(contentType).Append("\r\nContent-Length: ").Append(length).Append("\r\n");
            sb.Append("Cache-Control: no-store\r\nConnection: close\r\n");
            if (headers != null) foreach (var kv in headers) sb.Append(kv.Key).Append(": ").Append(kv.Value).Append("\r\n");
            byte[] head = Encoding.ASCII.GetBytes(sb.Append("\r\n").ToString());
            s.Write(head, 0, head.Length);
        }

        private static string StatusText(int status)
        {
            switch (status)
            {
                case 101: return "Switching Protocols";
                case 200: return "OK";
                case 206: return "Partial Content";
                case 400: return "Bad Request";
                case 401: return "Unauthorized";
                case 403: return "Forbidden";
                case 404: return "Not Found";
                case 416: return "Range Not Satisfiable";
                case 429: return "Too Many Requests";
                default: return "Internal Server Error";
            }
        }

        private static void SendBytes(Stream s, int status, string contentType, byte[] body, Dictionary<string, string> headers)
        {
            WriteHead(s, status, contentType, body.Length, headers);
            s.Write(body, 0, body.Length);
            s.Flush();
        }

        private void SendJson(Stream s, int status, object obj)
        {
            SendBytes(s, status, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(_json.Serialize(obj)), null);
        }

        private void SendOk(Stream s, string key, object value)
        {
            Dictionary<string, object> res = Ok();
            res[key] = value;
            SendJson(s, 200, res);
        }

        private static Dictionary<string, object> Ok() { return new Dictionary<string, object> { { "ok", true } }; }
        private static Dictionary<string, object> Error(string msg) { return new Dictionary<string, object> { { "ok", false }, { "error", msg } }; }

        private Dictionary<string, object> ReadJson(HttpRequest req)
        {
            string text = Encoding.UTF8.GetString(req.ReadBody());
            return string.IsNullOrWhiteSpace(text) ? new Dictionary<string, object>() : _json.Deserialize<Dictionary<string, object>>(text);
        }

        private static object Get(Dictionary<string, object> d, string key)
        {
            object v;
            return d != null && d.TryGetValue(key, out v) ? v : null;
        }

        // ------------------------------------------------------------
        // WebSocket (RFC 6455)
        // ------------------------------------------------------------

        private void RunWebSocket(HttpRequest req, Stream s, string ip, string deviceName)
        {
            string key = req.Header("Sec-WebSocket-Key");
            if (key.Length == 0) { SendJson(s, 400, Error("WebSocket esperado.")); return; }
            string accept;
            using (SHA1 sha = SHA1.Create()) accept = Convert.ToBase64String(sha.ComputeHash(Encoding.ASCII.GetBytes(key + WsGuid)));
            byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n");
            s.Write(head, 0, head.Length);

            ConnectedSession session = new ConnectedSession
            {
                SessionId = ConfigManager.RandomHex(8), DeviceName = deviceName, RemoteIp = ip, ConnectedAt = DateTime.Now, NetStream = s
            };
            Sessions[session.SessionId] = session;
            _config.AddAudit("INFO", "Sessão remota iniciada: " + deviceName + " (" + ip + ")");
            OnSessionsChanged?.Invoke();
            try
            {
                int vol; bool muted;
                AudioBridge.GetVolume(out vol, out muted);
                var d = _config.Data;
                List<ChatMessage> chat;
                lock (_config.ChatHistory) chat = _config.ChatHistory.ToList();
                SendText(session, new Dictionary<string, object> {
                    { "t", "hello" }, { "host", d.DeviceNickname }, { "deskId", d.DeskId }, { "sessionId", session.SessionId },
                    { "monitors", VideoStreamEngine.GetMonitors() }, { "allowInput", d.AllowInput }, { "allowAudio", d.AllowAudio },
                    { "allowFiles", d.AllowFiles }, { "allowClipboard", d.AllowClipboard }, { "allowSystemActions", d.AllowSystemActions },
                    { "volume", vol }, { "muted", muted }, { "chat", chat } });

                int opcode;
                byte[] payload;
                while (session.Alive && (payload = ReadFrame(s, out opcode)) != null)
                {
                    if (opcode == 8) { SendFrame(session, 0x8, new byte[0]); break; }
                    if (opcode == 9) SendFrame(session, 0xA, payload);
                    else if (opcode == 1) HandleMessage(session, Encoding.UTF8.GetString(payload));
                }
            }
            catch { }
            finally { EndSession(session); }
        }

        /// <summary>Reads one client frame and unmasks it; null at end of stream.</summary>
        private static byte[] ReadFrame(Stream s, out int opcode)
        {
            opcode = 0;
            byte[] h = ReadExact(s, 2);
            if (h == null) return null;
            opcode = h[0] & 0x0F;
            long len = h[1] & 0x7F;
            if (len >= 126)
            {
                byte[] ext = ReadExact(s, len == 126 ? 2 : 8);
                if (ext == null) return null;
                len = 0;
                foreach (byte b in ext) len = (len << 8) | b;
            }
            byte[] mask = (h[1] & 0x80) != 0 ? ReadExact(s, 4) : null;
            byte[] data = ReadExact(s, (int)len);
            if (data == null) return null;
            if (mask != null) for (int i = 0; i < data.Length; i++) data[i] ^= mask[i & 3];
            return data;
        }

        private static byte[] ReadExact(Stream s, int n)
        {
            byte[] buf = new byte[n];
            int off = 0, r;
            while (off < n)
            {
                if ((r = s.Read(buf, off, n - off)) <= 0) return null;
                off += r;
            }
            return buf;
        }

        private void HandleMessage(ConnectedSession session, string text)
        {
            Dictionary<string, object> m = _json.Deserialize<Dictionary<string, object>>(text);
            var d = _config.Data;
            switch (Get(m, "t") as string)
            {
                case "ping":
                    SendText(session, new Dictionary<string, object> { { "t", "pong" }, { "ts", Get(m, "ts") } });
                    break;
                case "stream":
                    lock (_streamingIds) _streamingIds.Add(session.SessionId);
                    _streamer.ConfigureAndStart(Int(m, "monitor", 0), Int(m, "fps", 30), Int(m, "scale", 75), Int(m, "quality", 70));
                    break;
                case "ack":
                    session.LastAckSeq = Math.Max(session.LastAckSeq, Convert.ToInt64(Get(m, "seq") ?? 0));
                    session.PingMs = Int(m, "rtt", session.PingMs);
                    break;
                case "mouse":
                    if (!d.AllowInput) break;
                    string a = Get(m, "a") as string;
                    double x = Convert.ToDouble(Get(m, "x") ?? 0), y = Convert.ToDouble(Get(m, "y") ?? 0);
                    if (a == "wheel") _ui.MouseWheel(Int(m, "d", 0));
                    else if (a == "move") _ui.MouseMove(_streamer.ActiveMonitorIndex, x, y);
                    else _ui.MouseButton(_streamer.ActiveMonitorIndex, x, y, Get(m, "b") as string ?? "left", a == "down");
                    break;
                case "key":
                    if (d.AllowInput) _ui.Key(Int(m, "vk", 0), Get(m, "down") as bool? == true);
                    break;
                case "audio":
                    SetAudio(session, d.AllowAudio && Get(m, "on") as bool? == true);
                    break;
                case "volume":
                    if (d.AllowAudio) AudioBridge.SetVolume(Int(m, "v", 50), Get(m, "mute") as bool? == true ? 1 : 0);
                    break;
            }
        }

        private static int Int(Dictionary<string, object> m, string key, int fallback)
        {
            object v = Get(m, key);
            return v == null ? fallback : Convert.ToInt32(v);
        }

        private void SetAudio(ConnectedSession session, bool on)
        {
            lock (_audioLock)
            {
                if (session.AudioEnabled == on) return;
                session.AudioEnabled = on;
                if (!on) { AudioBridge.ReleaseCapture(); return; }
                AudioBridge.AcquireCapture();
                if (_audioThread == null || !_audioThread.IsAlive)
                {
                    _audioThread = new Thread(AudioPump) { IsBackground = true, Name = "TalneTixAudioPump" };
                    _audioThread.Start();
                }
            }
        }

        /// <summary>Sends captured PCM to the sessions with audio on, while any has it on.</summary>
        private void AudioPump()
        {
            byte[] buf = new byte[65536];
            while (_running)
            {
                List<ConnectedSession> listeners = Sessions.Values.Where(x => x.Alive && x.AudioEnabled).ToList();
                if (listeners.Count == 0) return;
                int n = AudioBridge.ReadPacket(buf);
                if (n <= 0) { Thread.Sleep(10); continue; }
                byte[] frame = new byte[n + 1];
                frame[0] = 0x02;
                Buffer.BlockCopy(buf, 0, frame, 1, n);
                foreach (ConnectedSession x in listeners) SendFrame(x, 0x2, frame);
            }
        }

        /// <summary>
        /// Video frame: byte 0 = 0x01; 1-2 FullWidth, 3-4 FullHeight, 5-6 CursorX, 7-8 CursorY
        /// (x65535), all uint16 LE; byte 9 = 0; 10-13 the session's frame sequence (uint32 LE);
        /// JPEG from byte 14.
        /// </summary>
        private void BroadcastFrame(VideoFramePacket pkt)
        {
            // Built once; only the sequence differs per session, and SendFrame copies it out.
            byte[] frame = null;
            foreach (ConnectedSession x in Sessions.Values)
            {
                lock (_streamingIds) if (!_streamingIds.Contains(x.SessionId)) continue;
                if (!x.Alive || x.LastSentSeq - Interlocked.Read(ref x.LastAckSeq) >= MaxUnackedFrames) continue;
                if (frame == null)
                {
                    frame = new byte[14 + pkt.JpegBytes.Length];
                    frame[0] = 0x01;
                    PutU16(frame, 1, pkt.FullWidth);
                    PutU16(frame, 3, pkt.FullHeight);
                    PutU16(frame, 5, (int)(pkt.CursorX * 65535));
                    PutU16(frame, 7, (int)(pkt.CursorY * 65535));
                    Buffer.BlockCopy(pkt.JpegBytes, 0, frame, 14, pkt.JpegBytes.Length);
                }
                uint seq = (uint)Interlocked.Increment(ref x.LastSentSeq);
                PutU16(frame, 10, (int)(seq & 0xFFFF));
                PutU16(frame, 12, (int)(seq >> 16));
                SendFrame(x, 0x2, frame);

                x.FramesInWindow++;
                double secs = (DateTime.UtcNow - x.WindowStart).TotalSeconds;
                if (secs >= 1) { x.FpsSent = Math.Round(x.FramesInWindow / secs, 1); x.FramesInWindow = 0; x.WindowStart = DateTime.UtcNow; }
            }
        }

        private static void PutU16(byte[] b, int at, int v)
        {
            b[at] = (byte)(v & 0xFF);
            b[at + 1] = (byte)((v >> 8) & 0xFF);
        }

        private void BroadcastChat(ChatMessage m)
        {
            var msg = new Dictionary<string, object> { { "t", "chat" }, { "id", m.Id }, { "sender", m.Sender }, { "text", m.Text }, { "time", m.Time } };
            foreach (ConnectedSession x in Sessions.Values) SendText(x, msg);
        }

        private void SendText(ConnectedSession session, object obj)
        {
            SendFrame(session, 0x1, Encoding.UTF8.GetBytes(_json.Serialize(obj)));
        }

        /// <summary>Writes one unmasked server frame; a failed write ends the session.</summary>
        private static void SendFrame(ConnectedSession session, int opcode, byte[] payload)
        {
            if (!session.Alive && opcode != 0x8) return;
            using (MemoryStream ms = new MemoryStream(payload.Length + 10))
            {
                ms.WriteByte((byte)(0x80 | opcode));
                if (payload.Length < 126) ms.WriteByte((byte)payload.Length);
                else if (payload.Length <= 0xFFFF) { ms.WriteByte(126); ms.WriteByte((byte)(payload.Length >> 8)); ms.WriteByte((byte)payload.Length); }
                else { ms.WriteByte(127); for (int i = 7; i >= 0; i--) ms.WriteByte((byte)((long)payload.Length >> (8 * i))); }
                ms.Write(payload, 0, payload.Length);
                try
                {
                    lock (session.WriteLock)
                    {
                        ms.WriteTo(session.NetStream);
                        session.NetStream.Flush();
                    }
                }
                catch
                {
                    session.Alive = false;
                    try { session.NetStream.Dispose(); } catch { }
                }
            }
        }

        /// <summary>Removes a session once, whichever side ended it, and releases what it held.</summary>
        private void EndSession(ConnectedSession session)
        {
            session.Alive = false;
            ConnectedSession removed;
            if (!Sessions.TryRemove(session.SessionId, out removed)) return;
            try { session.NetStream.Dispose(); } catch { }
            SetAudio(session, false);
            bool anyStreaming;
            lock (_streamingIds)
            {
                _streamingIds.Remove(session.SessionId);
                anyStreaming = _streamingIds.Count > 0;
            }
            if (!anyStreaming) _streamer.Stop();
            _config.AddAudit("INFO", "Sessão remota encerrada: " + session.DeviceName + " (" + session.RemoteIp + ")");
            OnSessionsChanged?.Invoke();
        }

        public void DisconnectSession(string id)
        {
            ConnectedSession session;
            if (!Sessions.TryGetValue(id, out session)) return;
            SendFrame(session, 0x8, new byte[0]);
            EndSession(session);
        }

        public void DisconnectAllSessions()
        {
            foreach (string id in Sessions.Keys.ToList()) DisconnectSession(id);
        }

        public void Dispose()
        {
            _running = false;
            try { _listener?.Stop(); } catch { }
            DisconnectAllSessions();
            _streamer.OnFrameReady -= BroadcastFrame;
            _config.OnChatAdded -= BroadcastChat;
        }
    }
}
