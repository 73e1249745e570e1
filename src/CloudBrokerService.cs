/*
 * Connects this computer to a cloud JSON database over REST, where it stores account credentials,
 * publishes this host's presence and brokers remote-session requests in both directions. Start
 * launches a heartbeat thread that rewrites the directory entry every 20 seconds, and also the
 * account's device entry when logged in. It also launches an inbox thread that polls every 1.3
 * seconds for incoming requests and hands each one to the thread pool. An outgoing request writes
 * a waiting session node and an entry in the target's inbox, then polls the session node until the
 * target host marks it accepted or rejected. Registration and login derive a vault id, proof and
 * verifier from the password with PBKDF2, and only the salt and verifier are stored under a hash
 * of the email.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace TorleZa
{
    /// <summary>
    /// Owns two background threads that run between Start and Stop; Dispose just calls Stop.
    /// </summary>
    public class CloudBrokerService : IDisposable
    {
        // Setting: TALNETIX_CLOUD_URL points the broker at another database (e.g. a stand-in on this machine).
        public static readonly string DbBaseUrl = Environment.GetEnvironmentVariable("TALNETIX_CLOUD_URL") ?? "https://realtime-db.example";

        /// <summary>
        /// Holds the desk id, nickname, port and account fields, read again at every publish and
        /// saved after each account change.
        /// </summary>
        private readonly ConfigManager _config;
        private readonly TunnelService _tunnel;
        private readonly SystemServices _sys;

        /// <summary>
        /// Volatile so the loops on other threads see Stop's false without a lock; both loops check
        /// it on every pass.
        /// </summary>
        private volatile bool _running;
        private Thread _heartbeatThread;
        private Thread _inboxThread;

        /// <summary>
        /// Asked only when no proof-based branch applies, with the sender's name and desk id; while
        /// it is null, such requests stay unapproved and are rejected.
        /// </summary>
        public Func<string, string, bool> OnRemoteCodeRequest;
        /// <summary>
        /// Raised after a successful register or login and after every logout, including one forced
        /// by a blocked account.
        /// </summary>
        public event Action OnAccountStateChanged;

        /// <summary>
        /// Needs both email and vault id to be non-empty; the stored proof is not checked here.
        /// </summary>
        public bool IsLoggedIn { get { return !string.IsNullOrEmpty(_config.Data.AccountEmail) && !string.IsNullOrEmpty(_config.Data.AccountVaultId); } }
        public string LoggedEmail { get { return _config.Data.AccountEmail ?? ""; } }
        /// <summary>
        /// Set to "free" on register and read from the index's "plan" on login; logout does not
        /// reset it.
        /// </summary>
        public string AccountPlan { get; private set; } = "free";

        /// <summary>
        /// 8 MB limit on JSON text; a larger response makes Deserialize throw, which the callers'
        /// catch blocks absorb.
        /// </summary>
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer { MaxJsonLength = 8388608 };
        /// <summary>
        /// Request ids already dispatched, so an entry seen again on a later poll is not handled
        /// twice.
        /// </summary>
        private readonly HashSet<string> _handledRequests = new HashSet<string>();

        public CloudBrokerService(ConfigManager config, TunnelService tunnel, SystemServices sys)
        {
            _config = config;
            _tunnel = tunnel;
            _sys = sys;
            // Process-wide setting: every HttpWebRequest in the process, not only this class's,
            // uses TLS 1.2 from here on.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        }

        public void Start()
        {
            // A second Start while running returns early, so no extra threads or duplicate tunnel
            // handler are added.
            if (_running) return;
            _running = true;
            _heartbeatThread = new Thread(HeartbeatLoop) { IsBackground = true, Name = "TalneTixCloudHeartbeat" };
            _heartbeatThread.Start();
            _inboxThread = new Thread(InboxPollLoop) { IsBackground = true, Name = "TalneTixCloudInbox" };
            _inboxThread.Start();

            _tunnel.OnStatusChanged += PublishOnTunnelStatus;
        }

        public void Stop()
        {
            // Clearing the flag ends the heartbeat within one 1 s sleep slice; the inbox thread is
            // not joined and exits after its current pass.
            _running = false;
            _tunnel.OnStatusChanged -= PublishOnTunnelStatus;
            // The heartbeat's last online PUT lands before the offline one, not after it.
            if (_heartbeatThread != null) _heartbeatThread.Join();
            // Writes lastSeenMs 0 so other computers see this host as offline at once instead of
            // after 75 s.
            try { PublishPresenceNow(false); } catch { }
        }

        private void PublishOnTunnelStatus()
        {
            // Only while running: the tunnel stopping after Stop must not bring the host back online.
            if (_running) ThreadPool.QueueUserWorkItem(_ => PublishPresenceNow(true));
        }

        // --- ACCOUNT MANAGEMENT ---

        public bool RegisterAccount(string email, string password, out string error)
        {
            error = "";
            string normEmail = NormalizeEmail(email);
            if (string.IsNullOrEmpty(normEmail) || !normEmail.Contains("@"))
            {
                error = "Informe um e-mail válido.";
                return false;
            }
            if (string.IsNullOrEmpty(password) || password.Length < 6)
            {
                error = "A senha da conta deve ter pelo menos 6 caracteres.";
                return false;
            }

            try
            {
                // The index key is the SHA-256 of the prefixed, normalized email, so the address
                // is not in the path; LoginAccount uses the same formula and both must stay
                // identical.
                string emailHash = Sha256Hex("talnetix-email:" + normEmail);
                string lookupUrl = DbBaseUrl + "/email_index/" + emailHash + ".json";
                string dupCheck = HttpJson("GET", lookupUrl, null);
                // The database answers an absent node with the literal "null", so any other body
                // means the email is already taken.
                if (!string.IsNullOrWhiteSpace(dupCheck) && dupCheck.Trim() != "null")
                {
                    error = "Este e-mail já possui conta cadastrada. Clique em Entrar!";
                    return false;
                }

                // The salt is kept as text; DeriveAccountKeys hashes its UTF-8 bytes, so login
                // must pass back exactly this string.
                string genSalt = ConfigManager.RandomHex(16);
                string vaultId, proof, verifier;
                DeriveAccountKeys(password, genSalt, out vaultId, out proof, out verifier);

                // Only the salt and a verifier, which is a hash of the vault id, go into the
                // index, so reading it does not reveal the vault path.
                var indexObj = new Dictionary<string, object> { { "salt", genSalt }, { "verifier", verifier }, { "plan", "free" }, { "createdAt", NowMs() } };
                HttpJson("PUT", DbBaseUrl + "/email_index/" + emailHash + ".json", _json.Serialize(indexObj));

                var profileObj = new Dictionary<string, object> { { "email", normEmail }, { "plan", "free" }, { "maxDevices", 5 }, { "createdAt", NowMs() } };
                // The profile lives under the vault id, which only someone who can derive it from
                // the password can address.
                HttpJson("PUT", DbBaseUrl + "/accounts/" + vaultId + "/profile.json", _json.Serialize(profileObj));

                // Saved before the license check; if the account turns out to be blocked,
                // LogoutAccount clears these fields again.
                _config.Data.AccountEmail = normEmail;
                _config.Data.AccountVaultId = vaultId;
                _config.Data.AccountProof = proof;
                _config.Save();
                AccountPlan = "free";

                // Forçar verificação imediata de status ao registrar nova conta
                try { LicenseGateService.Current?.RefreshLeaseNow(); } catch { }
                // Read after the refresh above; the status comparison ignores case.
                if (LicenseGateService.Current != null && string.Equals(LicenseGateService.Current.CurrentStatus, "BLOCKED", StringComparison.OrdinalIgnoreCase))
                {
                    LogoutAccount();
                    error = "Esta conta foi suspensa pela administração.";
                    return false;
                }

                // Publishes now so this device shows up in the account without waiting up to 20 s
                // for the heartbeat.
                PublishPresenceNow(true);
                OnAccountStateChanged?.Invoke();
                _config.AddAudit("INFO", "Conta TalneTix criada e conectada: " + normEmail);
                return true;
            }
            catch (Exception ex)
            {
                // Any failure, including an HTTP error status rethrown by HttpJson, becomes the
                // message shown to the user.
                error = "Erro ao registrar na nuvem: " + ex.Message;
                return false;
            }
        }

        public bool LoginAccount(string email, string password, out string error)
        {
            error = "";
            string normEmail = NormalizeEmail(email);
            if (string.IsNullOrEmpty(normEmail) || string.IsNullOrEmpty(password))
            {
                error = "Preencha e-mail e senha.";
                return false;
            }

            try
            {
                string emailHash = Sha256Hex("talnetix-email:" + normEmail);
                string lookupUrl = DbBaseUrl + "/email_index/" + emailHash + ".json";
                string json = HttpJson("GET", lookupUrl, null);

                // An absent index node means no account exists for this email.
                if (string.IsNullOrWhiteSpace(json) || json.Trim() == "null")
                {
                    error = "Conta não encontrada. Verifique o e-mail ou clique em Criar Conta.";
                    return false;
                }

                var dict = _json.Deserialize<Dictionary<string, object>>(json);
                // A missing salt or verifier becomes "", and an empty stored verifier can never
                // equal a 64-digit derived one, so login fails as a wrong password.
                string storedSalt = dict.ContainsKey("salt") ? Convert.ToString(dict["salt"]) : "";
                string storedVerifier = dict.ContainsKey("verifier") ? Convert.ToString(dict["verifier"]) : "";
                AccountPlan = dict.ContainsKey("plan") ? Convert.ToString(dict["plan"]) : "free";

                string vaultId, proof, verifier;
                DeriveAccountKeys(password, storedSalt, out vaultId, out proof, out verifier);

                // Succeeds only when the re-derived verifier matches; the vault id and proof are
                // derived locally and are never read from the server.
                if (!string.Equals(storedVerifier, verifier, StringComparison.OrdinalIgnoreCase))
                {
                    error = "Senha incorreta.";
                    return false;
                }

                _config.Data.AccountEmail = normEmail;
                _config.Data.AccountVaultId = vaultId;
                _config.Data.AccountProof = proof;
                _config.Save();

                // Verificação de bloqueio administrativo no momento exato do login
                try { LicenseGateService.Current?.RefreshLeaseNow(); } catch { }
                // Same block check as in RegisterAccount, done right after the refresh.
                if (LicenseGateService.Current != null && string.Equals(LicenseGateService.Current.CurrentStatus, "BLOCKED", StringComparison.OrdinalIgnoreCase))
                {
                    LogoutAccount();
                    error = "Esta conta foi suspensa pela administração.";
                    return false;
                }

                PublishPresenceNow(true);
                OnAccountStateChanged?.Invoke();
                _config.AddAudit("INFO", "Login efetuado na conta TalneTix: " + normEmail);
                return true;
            }
            catch (Exception ex)
            {
                error = "Falha de conexão com a nuvem: " + ex.Message;
                return false;
            }
        }

        public void LogoutAccount()
        {
            try
            {
                // The device entry is deleted first because its path needs the vault id that is
                // cleared below; a network failure is ignored so local logout always goes ahead.
                if (IsLoggedIn)
                {
                    string normId = NormalizeDeskId(_config.Data.DeskId);
                    HttpJson("DELETE", DbBaseUrl + "/accounts/" + _config.Data.AccountVaultId + "/devices/" + normId + ".json", null);
                }
            }
            catch { }

            // Cleared even when nothing was logged in, so the event below still fires.
            _config.Data.AccountEmail = "";
            _config.Data.AccountVaultId = "";
            _config.Data.AccountProof = "";
            _config.Save();
            LicenseGateService.Current?.ClearLeaseOnLogout();
            OnAccountStateChanged?.Invoke();
        }

        public List<CloudDeviceItem> FetchMyAccountDevices()
        {
            var list = new List<CloudDeviceItem>();
            // An empty list means logged out or no devices; null, from the catch below, means the
            // read failed.
            if (!IsLoggedIn) return list;

            try
            {
                string json = HttpJson("GET", DbBaseUrl + "/accounts/" + _config.Data.AccountVaultId + "/devices.json", null);
                if (string.IsNullOrWhiteSpace(json) || json.Trim() == "null") return list;

                // Each child key maps to one device object; the key itself is unused and every
                // field comes from the inner object, with a missing one becoming "" or 0.
                var dict = _json.Deserialize<Dictionary<string, Dictionary<string, object>>>(json);
                if (dict == null) return list;

                foreach (var kv in dict)
                {
                    var obj = kv.Value;
                    if (obj == null) continue;
                    list.Add(new CloudDeviceItem
                    {
                        DeskId = GetStr(obj, "deskId"),
                        NormId = GetStr(obj, "normId"),
                        Name = GetStr(obj, "name"),
                        Os = GetStr(obj, "os"),
                        Gpu = GetStr(obj, "gpu"),
                        LastSeenMs = GetLong(obj, "lastSeenMs"),
                        LanUrl = GetStr(obj, "lanUrl"),
                        WanUrl = GetStr(obj, "wanUrl"),
                        EdgeUrl = GetStr(obj, "edgeUrl")
                    });
                }
            }
            // A failed read is not an empty account: null lets the caller show the error.
            catch { return null; }
            return list;
        }

        // --- REMOTE CONNECTIVITY (FASTEST PATH) ---

        public OutgoingConnectResult RequestRemoteSession(string targetCode, bool useSameAccountProof, string optionalPin)
        {
            string blockError;
            // The license gate is checked before any network call.
            if (LicenseGateService.Current != null && !LicenseGateService.Current.AllowConnections(out blockError))
            {
                return new OutgoingConnectResult { Ok = false, Error = blockError };
            }

            // Keeps only digits and needs at least 6 of them, e.g. "123 456 789" becomes
            // "123456789".
            string normTarget = NormalizeDeskId(targetCode);
            if (normTarget.Length < 6) return new OutgoingConnectResult { Ok = false, Error = "Digite um código TalneTix válido de 9 dígitos." };

            try
            {
                // Reads the directory entry the target writes in its own PublishPresenceNow.
                string dirJson = HttpJson("GET", DbBaseUrl + "/directory/" + normTarget + ".json", null);
                if (string.IsNullOrWhiteSpace(dirJson) || dirJson.Trim() == "null")
                    return new OutgoingConnectResult { Ok = false, Error = "Computador não encontrado ou nunca conectado." };

                var dirObj = _json.Deserialize<Dictionary<string, object>>(dirJson);
                long lastSeen = GetLong(dirObj, "lastSeenMs");
                long ageMs = NowMs() - lastSeen;
                // Heartbeats come every 20 s, so 75 s tolerates about three missed beats; an
                // offline publish writes 0, which makes the age roughly the current time and
                // always fails.
                if (ageMs > 75000) return new OutgoingConnectResult { Ok = false, Error = "Este computador está offline no momento." };

                // Returns NeedsPassword with the host's name and desk id, before anything is
                // written, so the caller can ask for a PIN and call again.
                bool requiresPass = dirObj.ContainsKey("requiresPassword") && Convert.ToBoolean(dirObj["requiresPassword"]);
                if (requiresPass && !useSameAccountProof && string.IsNullOrWhiteSpace(optionalPin))
                {
                    return new OutgoingConnectResult { Ok = false, NeedsPassword = true, HostName = GetStr(dirObj, "name"), DeskId = GetStr(dirObj, "deskId") };
                }

                // The session node is the reply channel: the target overwrites it with accepted or
                // rejected, and this method polls it.
                string reqId = ConfigManager.RandomHex(12);
                long createdAtMs = NowMs();
                var sessionData = new Dictionary<string, object> { { "status", "waiting" }, { "createdAtMs", createdAtMs } };
                HttpJson("PUT", DbBaseUrl + "/sessions/" + reqId + ".json", _json.Serialize(sessionData));

                string authType = "ask";
                string proof = "";
                // The account proof is used only when logged in; otherwise a PIN is used if one
                // was given, else "ask" with an empty proof leaves the decision to the host's own
                // rules.
                if (useSameAccountProof && IsLoggedIn)
                {
                    authType = "account";
                    // Bound to this reqId and createdAtMs; the host recomputes it from the same
                    // values in the inbox entry, so both must be sent exactly as used here.
                    proof = AccountRequestProof(_config.Data.AccountProof, reqId, createdAtMs);
                }
                else if (!string.IsNullOrWhiteSpace(optionalPin))
                {
                    authType = "pin";
                    // The PIN is sent trimmed as plain text and the host checks it with
                    // VerifyPassword.
                    proof = optionalPin.Trim();
                }

                var reqData = new Dictionary<string, object>
                {
                    { "reqId", reqId },
                    { "fromName", _config.Data.DeviceNickname },
                    { "fromDeskId", _config.Data.DeskId },
                    { "authType", authType },
                    { "proof", proof },
                    { "createdAtMs", createdAtMs }
                };
                HttpJson("PUT", DbBaseUrl + "/inbox/" + normTarget + "/" + reqId + ".json", _json.Serialize(reqData));

                // 38 s stays under the host's 45 s discard age; it sleeps 0.9 s before each read,
                // giving about 42 polls, and a failed read leaves through the outer catch.
                DateTime deadline = DateTime.UtcNow.AddSeconds(38);
                while (DateTime.UtcNow < deadline)
                {
                    Thread.Sleep(900);
                    string sJson = HttpJson("GET", DbBaseUrl + "/sessions/" + reqId + ".json", null);
                    if (string.IsNullOrWhiteSpace(sJson) || sJson.Trim() == "null") continue;

                    var sObj = _json.Deserialize<Dictionary<string, object>>(sJson);
                    string status = GetStr(sObj, "status");

                    // A status other than waiting, rejected or accepted still deletes the node;
                    // later reads then return "null", so the wait ends in the timeout.
                    if (status == "waiting") continue;
                    // Deleted once the host has answered, before the answer is acted on.
                    try { HttpJson("DELETE", DbBaseUrl + "/sessions/" + reqId + ".json", null); } catch { }

                    if (status == "rejected")
                    {
                        string reason = GetStr(sObj, "reason");
                        return new OutgoingConnectResult { Ok = false, Error = string.IsNullOrEmpty(reason) ? "Acesso recusado pelo computador remoto." : reason };
                    }

                    if (status == "accepted")
                    {
                        string lanUrl = GetStr(sObj, "lanUrl");
                        string wanUrl = GetStr(sObj, "wanUrl");
                        string edgeUrl = GetStr(sObj, "edgeUrl");
                        
                        // Probes the routes in the fixed order lan, wan, edge.
                        string bestPath = PickFastestReachableEndpoint(lanUrl, wanUrl, edgeUrl);
                        if (string.IsNullOrEmpty(bestPath))
                            return new OutgoingConnectResult { Ok = false, Error = "Sessão aceita, mas não foi possível alcançar a rota de rede do PC remoto." };

                        return new OutgoingConnectResult
                        {
                            Ok = true,
                            HostName = GetStr(sObj, "hostName"),
                            DeskId = GetStr(sObj, "deskId"),
                            Ticket = GetStr(sObj, "ticket"),
                            BestBaseUrl = bestPath
                        };
                    }
                }

                // Removes the unanswered session node before reporting the timeout.
                try { HttpJson("DELETE", DbBaseUrl + "/sessions/" + reqId + ".json", null); } catch { }
                return new OutgoingConnectResult { Ok = false, Error = "Tempo esgotado aguardando confirmação no computador remoto." };
            }
            catch (Exception ex)
            {
                return new OutgoingConnectResult { Ok = false, Error = "Erro de sinalização: " + ex.Message };
            }
        }

        /// <summary>
        /// LAN gets 450 ms and WAN 1100 ms, while edge is never probed; for example, with LAN
        /// failing and WAN and edge empty, the unverified lanUrl is returned, so the result is
        /// empty only when all three URLs are empty.
        /// </summary>
        private static string PickFastestReachableEndpoint(string lanUrl, string wanUrl, string edgeUrl)
        {
            // 1. Tentar LAN direta primeiro
            if (!string.IsNullOrEmpty(lanUrl) && ProbePublicInfo(lanUrl, 450)) return lanUrl;
            // 2. Tentar WAN direto
            if (!string.IsNullOrEmpty(wanUrl) && ProbePublicInfo(wanUrl, 1100)) return wanUrl;
            // 3. Fallback para Edge Relay
            if (!string.IsNullOrEmpty(edgeUrl)) return edgeUrl;
            // 4. Último recurso: retorna WAN sem verificação, ou LAN
            if (!string.IsNullOrEmpty(wanUrl)) return wanUrl;
            return lanUrl;
        }

        private static bool ProbePublicInfo(string baseUrl, int timeoutMs)
        {
            try
            {
                // Only an HTTP 200 counts as reachable; GetResponse throws on an error status or a
                // timeout, and that returns false.
                var req = (HttpWebRequest)WebRequest.Create(baseUrl.TrimEnd('/') + "/api/public-info");
                req.Timeout = timeoutMs;
                using (var resp = (HttpWebResponse)req.GetResponse())
                {
                    return resp.StatusCode == HttpStatusCode.OK;
                }
            }
            catch { return false; }
        }

        // --- BACKGROUND LOOPS ---

        private void HeartbeatLoop()
        {
            // Publishes immediately, then every 20 s; sleeping in 1 s slices keeps Stop's Join to
            // about a second plus any write in flight.
            while (_running)
            {
                PublishPresenceNow(true);
                for (int i = 0; i < 20 && _running; i++) Thread.Sleep(1000);
            }
        }

        public void PublishPresenceNow(bool online)
        {
            try
            {
                // A discontinued license forces an offline publish even when online was requested.
                if (LicenseGateService.Current != null && LicenseGateService.Current.IsDiscontinued)
                    online = false;

                string normId = NormalizeDeskId(_config.Data.DeskId);
                // Offline writes 0, which RequestRemoteSession and CloudDeviceItem.IsOnline both
                // treat as long stale.
                long tsMs = online ? NowMs() : 0;
                // The LAN URL is built from the first local IPv4 address and the configured port.
                string lanBaseUrl = "http://" + ConfigManager.GetLocalIpv4Addresses()[0] + ":" + _config.Data.Port;

                var dirData = new Dictionary<string, object>
                {
                    { "deskId", _config.Data.DeskId },
                    { "name", _config.Data.DeviceNickname },
                    { "requiresPassword", _config.Data.RequireCustomPassword },
                    { "lastSeenMs", tsMs }
                };
                // The directory entry is written whether or not an account is logged in, keyed by
                // the digits-only desk id that requesters look up.
                HttpJson("PUT", DbBaseUrl + "/directory/" + normId + ".json", _json.Serialize(dirData));

                // The device entry is written only with an account, under its vault id, and
                // carries the same timestamp as the directory entry.
                if (IsLoggedIn)
                {
                    SystemStatsDto stats = _sys.GetSystemStats();
                    var devData = new Dictionary<string, object>
                    {
                        { "deskId", _config.Data.DeskId },
                        { "normId", normId },
                        { "name", _config.Data.DeviceNickname },
                        { "os", stats.OsVersion ?? "Windows" },
                        { "gpu", stats.GpuName ?? "" },
                        { "lastSeenMs", tsMs },
                        { "lanUrl", lanBaseUrl },
                        { "wanUrl", _tunnel.DirectWanUrl ?? "" },
                        { "edgeUrl", _tunnel.PublicUrl ?? "" }
                    };
                    HttpJson("PUT", DbBaseUrl + "/accounts/" + _config.Data.AccountVaultId + "/devices/" + normId + ".json", _json.Serialize(devData));
                }
            }
            catch { }
        }

        private void InboxPollLoop()
        {
            while (_running)
            {
                try
                {
                    string myNorm = NormalizeDeskId(_config.Data.DeskId);
                    // Reads the whole inbox node, one child per pending request id.
                    string json = HttpJson("GET", DbBaseUrl + "/inbox/" + myNorm + ".json", null);
                    if (!string.IsNullOrWhiteSpace(json) && json.Trim() != "null")
                    {
                        var dict = _json.Deserialize<Dictionary<string, Dictionary<string, object>>>(json);
                        if (dict != null)
                        {
                            foreach (var kv in dict)
                            {
                                string reqId = kv.Key;
                                var reqObj = kv.Value;

                                // Remove da caixa de entrada imediatamente para evitar reprocessamento no próximo ciclo
                                try { HttpJson("DELETE", DbBaseUrl + "/inbox/" + myNorm + "/" + reqId + ".json", null); } catch { }

                                lock (_handledRequests)
                                {
                                    // Add returns false for an id that was already dispatched;
                                    // such an entry was still deleted above.
                                    if (!_handledRequests.Add(reqId)) continue;
                                }

                                // Each request runs on the thread pool, so a user prompt through
                                // OnRemoteCodeRequest does not stall polling; a null entry is
                                // dropped, but its id stays recorded.
                                if (reqObj != null) ThreadPool.QueueUserWorkItem(_ => HandleIncomingRequest(reqId, reqObj));
                            }
                        }
                    }
                }
                catch { }
                // The sleep sits outside the try, so repeated failures still wait 1.3 s between
                // attempts.
                Thread.Sleep(1300);
            }
        }

        private void HandleIncomingRequest(string reqId, Dictionary<string, object> req)
        {
            try
            {
                long createdAt = GetLong(req, "createdAtMs");
                if (NowMs() - createdAt > 45000) return; // Descarta pedidos com mais de 45s

                string fromName = GetStr(req, "fromName");
                string fromDeskId = GetStr(req, "fromDeskId");
                string authType = GetStr(req, "authType");
                string proof = GetStr(req, "proof");

                if (string.IsNullOrEmpty(fromName)) fromName = "Dispositivo Remoto";

                string blockError;
                // A blocked host answers with the gate's own message as the rejection reason.
                if (LicenseGateService.Current != null && !LicenseGateService.Current.AllowConnections(out blockError))
                {
                    HttpJson("PUT", DbBaseUrl + "/sessions/" + reqId + ".json", _json.Serialize(new Dictionary<string, object> { { "status", "rejected" }, { "reason", blockError } }));
                    return;
                }

                // The first matching branch below decides, with no fallthrough; for example, with
                // RequireCustomPassword on, a "pin" request is checked in the password branch, and
                // an "ask" request with an empty proof is rejected without a prompt.
                bool isApproved = false;

                if (authType == "account" && IsLoggedIn && !string.IsNullOrEmpty(_config.Data.AccountProof))
                {
                    // Recomputes the HMAC from this device's own proof, the inbox key and
                    // createdAt; it matches only when the sender derived the same account proof,
                    // which takes the same password and salt.
                    isApproved = string.Equals(proof, AccountRequestProof(_config.Data.AccountProof, reqId, createdAt), StringComparison.OrdinalIgnoreCase);
                    if (isApproved) _config.AddAudit("INFO", "Acesso automático pela mesma conta (" + LoggedEmail + "): " + fromName);
                }
                else if (authType == "link" && !string.IsNullOrEmpty(proof))
                {
                    // Link and QR requests carry a pairing code, which ConfigManager checks.
                    isApproved = _config.VerifyPairCode(proof);
                    if (isApproved) _config.AddAudit("INFO", "Acesso autorizado via Link Direto / QR Code: " + fromName);
                }
                else if (_config.Data.RequireCustomPassword)
                {
                    isApproved = !string.IsNullOrEmpty(proof) && _config.VerifyPassword(proof);
                    if (isApproved) _config.AddAudit("INFO", "Acesso autorizado por senha: " + fromName);
                }
                else if (authType == "pin" && !string.IsNullOrEmpty(proof))
                {
                    isApproved = _config.VerifyPassword(proof);
                    if (isApproved) _config.AddAudit("INFO", "Acesso remoto autenticado por senha: " + fromName);
                }
                else if (OnRemoteCodeRequest != null)
                {
                    isApproved = OnRemoteCodeRequest(fromName, fromDeskId);
                }

                if (!isApproved)
                {
                    // The "PIN incorreto." reason is sent only for pin requests; every other
                    // refusal reads as declined by the user.
                    HttpJson("PUT", DbBaseUrl + "/sessions/" + reqId + ".json", _json.Serialize(new Dictionary<string, object> 
                    { 
                        { "status", "rejected" }, 
                        { "reason", authType == "pin" ? "PIN incorreto." : "Solicitação recusada pelo usuário." } 
                    }));
                    return;
                }

                // Aprovado! Garante que o endpoint público esteja pronto (máx. 8,5s)
                string freshEdge = _tunnel.EnsurePublicUrlReady(8500);
                string lanBaseUrl = "http://" + ConfigManager.GetLocalIpv4Addresses()[0] + ":" + _config.Data.Port;
                // The ticket label uses the first six characters of the request id.
                string ticket = _config.IssueSessionTicket("cloud_" + reqId.Substring(0, 6), fromName, "remoto");

                // Publica endpoints unificados (LAN, WAN Direct e Edge Relay) no nó da sessão
                HttpJson("PUT", DbBaseUrl + "/sessions/" + reqId + ".json", _json.Serialize(new Dictionary<string, object>
                {
                    { "status", "accepted" },
                    { "hostName", _config.Data.DeviceNickname },
                    { "deskId", _config.Data.DeskId },
                    { "ticket", ticket },
                    { "lanUrl", lanBaseUrl },
                    { "wanUrl", _tunnel.DirectWanUrl ?? "" },
                    { "edgeUrl", freshEdge ?? "" }
                }));
            }
            catch { }
        }

        // --- CRYPTO & HELPERS ---

        public static void DeriveAccountKeys(string password, string saltHexAscii, out string vaultId, out string accountProof, out string verifier)
        {
            // PBKDF2 with HMAC-SHA256, 60000 iterations and 32 output bytes, written out as 64
            // lowercase hex characters.
            byte[] passBytes = Encoding.UTF8.GetBytes(password);
            byte[] saltBytes = Encoding.UTF8.GetBytes(saltHexAscii);
            byte[] derived;
            using (var pbkdf2 = new Rfc2898DeriveBytes(passBytes, saltBytes, 60000, HashAlgorithmName.SHA256))
            {
                derived = pbkdf2.GetBytes(32);
            }
            var sb = new StringBuilder(64);
            foreach (var b in derived) sb.Append(b.ToString("x2"));
            string rawDerivedHex = sb.ToString();

            // All three values come from the same derived hex with distinct prefixes, and the
            // verifier hashes the vault id rather than the raw key; changing any prefix, the
            // iteration count or the salt encoding locks out every existing account.
            vaultId = Sha256Hex("vault:" + rawDerivedHex);
            accountProof = Sha256Hex("acct-proof:" + rawDerivedHex);
            verifier = Sha256Hex("verify:" + vaultId);
        }

        /// <summary>
        /// What an "account" request carries in place of the account proof, which the inbox would
        /// show to anyone who knows the desk code: an HMAC of the request's id and time, keyed by
        /// the proof, so only the account's own devices can make or check it, for that request alone.
        /// </summary>
        private static string AccountRequestProof(string accountProof, string reqId, long createdAtMs)
        {
            // Joins the id and time as "id:1234" and passes that text and the proof to
            // ConfigManager.HmacHex; the host compares the result ignoring case.
            return ConfigManager.HmacHex(reqId + ":" + createdAtMs, accountProof);
        }

        public static string Sha256Hex(string input)
        {
            // Returns the SHA-256 of the UTF-8 input as 64 lowercase hex characters.
            using (var sha = SHA256.Create())
            {
                byte[] b = sha.ComputeHash(Encoding.UTF8.GetBytes(input));
                var sb = new StringBuilder(64);
                foreach (var c in b) sb.Append(c.ToString("x2"));
                return sb.ToString();
            }
        }

        public static string NormalizeDeskId(string s)
        {
            // Null or empty input gives "", and the desk-id checks then fail on length or address
            // an empty-id path.
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new StringBuilder();
            // char.IsDigit also accepts non-ASCII decimal digits; "12-34 5" becomes "12345".
            foreach (char c in s) if (char.IsDigit(c)) sb.Append(c);
            return sb.ToString();
        }

        private static string NormalizeEmail(string s)
        {
            // Null becomes "", which the callers reject as empty.
            return (s ?? "").Trim().ToLowerInvariant();
        }

        public static long NowMs()
        {
            // Unix milliseconds in UTC, the one clock behind lastSeenMs and request ages, so the
            // two computers' clocks must agree within the 45 s and 75 s windows.
            return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }

        private static string HttpJson(string method, string url, string jsonBody)
        {
            // Timeout is 8 s per request, and a body is sent only when jsonBody is non-null, so
            // GET and DELETE send none.
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = method;
            req.Timeout = 8000;
            req.KeepAlive = true;

            if (jsonBody != null)
            {
                byte[] bytes = Encoding.UTF8.GetBytes(jsonBody);
                req.ContentType = "application/json; charset=utf-8";
                req.ContentLength = bytes.Length;
                using (var st = req.GetRequestStream()) st.Write(bytes, 0, bytes.Length);
            }

            try
            {
                // Returns the raw body text, which is "null" when the database has no node at the
                // path.
                using (var resp = (HttpWebResponse)req.GetResponse())
                using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    return sr.ReadToEnd();
                }
            }
            catch (WebException ex)
            {
                // An error status carries its own response; release its connection before rethrowing.
                ex.Response?.Dispose();
                // Callers therefore see every HTTP error status as an exception.
                throw;
            }
        }

        private static string GetStr(Dictionary<string, object> d, string k)
        {
            // A missing key or a null value reads as "".
            if (d == null || !d.ContainsKey(k) || d[k] == null) return "";
            return Convert.ToString(d[k]);
        }

        private static long GetLong(Dictionary<string, object> d, string k)
        {
            if (d == null || !d.ContainsKey(k) || d[k] == null) return 0;
            // Values that cannot be converted read as 0, e.g. "abc" gives 0, which the timestamp
            // checks then treat as very old.
            try { return Convert.ToInt64(d[k]); } catch { return 0; }
        }

        public void Dispose()
        {
            Stop();
        }
    }

    /// <summary>
    /// One computer of the logged-in account, as FetchMyAccountDevices reads it from the cloud.
    /// </summary>
    public class CloudDeviceItem
    {
        /// <summary>
        /// Filled from the device entry that PublishPresenceNow writes under the account, one
        /// property per field.
        /// </summary>
        public string DeskId { get; set; }
        public string NormId { get; set; }
        public string Name { get; set; }
        public string Os { get; set; }
        public string Gpu { get; set; }
        public long LastSeenMs { get; set; }
        public string LanUrl { get; set; }
        public string WanUrl { get; set; }
        public string EdgeUrl { get; set; }
        /// <summary>Seen within the 75 s after which RequestRemoteSession calls a computer offline.</summary>
        public bool IsOnline { get { return CloudBrokerService.NowMs() - LastSeenMs <= 75000; } }
    }

    /// <summary>
    /// Outcome of RequestRemoteSession: an error, a password request, or the ticket and the
    /// fastest reachable base URL of the remote host.
    /// </summary>
    public class OutgoingConnectResult
    {
        /// <summary>
        /// Ok is true only together with a Ticket and BestBaseUrl; NeedsPassword comes with the
        /// HostName and DeskId taken from the directory entry.
        /// </summary>
        public bool Ok { get; set; }
        public string Error { get; set; }
        public bool NeedsPassword { get; set; }
        public string HostName { get; set; }
        public string DeskId { get; set; }
        public string Ticket { get; set; }
        public string BestBaseUrl { get; set; }
    }
}
