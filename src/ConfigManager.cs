using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace TorleZa
{
    /// <summary>
    /// TokenHash is the SHA-256 hex of the plain token. The plain token is returned only once, by
    /// PairDevice. Times are local "dd/MM/yyyy HH:mm" strings.
    /// </summary>
    public class PairedDevice
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string TokenHash { get; set; }
        public string PairedAt { get; set; }
        public string LastSeen { get; set; }
        public string LastIp { get; set; }
    }

    public class AuditEntry
    {
        public string Time { get; set; }
        public string Level { get; set; }
        public string Message { get; set; }
    }

    public class ChatMessage
    {
        public string Id { get; set; }
        public string Sender { get; set; }
        public string Text { get; set; }
        public string Time { get; set; }
    }

    /// <summary>
    /// Serialized as a whole to config.json. Initializers supply the value for any property missing
    /// from older files.
    /// </summary>
    public class HostConfigData
    {
        public string DeskId { get; set; }
        public string DeviceNickname { get; set; }
        public string PasswordSalt { get; set; }
        public string PasswordHash { get; set; }
        public string DisplayPinHint { get; set; }
        public string ServerSecret { get; set; }
        public string DirectAccessKey { get; set; }
        public bool RequireCustomPassword { get; set; }
        public bool RequireScreenApproval { get; set; }
        public long CachedLicenseExpiresAt { get; set; }

        public int Port { get; set; } = 8480;
        public int DiscoveryPort { get; set; } = 8481;
        public bool AllowInput { get; set; } = true;
        public bool AllowAudio { get; set; } = true;
        public bool AllowFiles { get; set; } = true;
        public bool AllowClipboard { get; set; } = true;
        public bool AllowSystemActions { get; set; } = true;
        public bool MinimizeToTray { get; set; } = true;
        public List<PairedDevice> PairedDevices { get; set; } = new List<PairedDevice>();

        // Cloud Broker: credenciais do PC vinculadas à conta.
        public string AccountEmail { get; set; } = "";
        public string AccountVaultId { get; set; } = "";
        public string AccountProof { get; set; } = "";
        // Licença comercial e lease em cache.
        public string LicenseKey { get; set; } = "";
        public string CachedLeasePayload { get; set; } = "";
        public string CachedLeaseSig { get; set; } = "";
        public string CachedPlanLabel { get; set; } = "";
    }

    /// <summary>
    /// Owns config.json and the in-memory pair code, login throttle, audit log and chat. None of
    /// the last four is persisted.
    /// </summary>
    public class ConfigManager
    {
        public readonly string BaseDir;
        public readonly string ConfigPath;
        public readonly string WebRoot;
        public readonly string ApkPath;

        public HostConfigData Data { get; private set; }
        public string ActivePairCode { get; private set; }
        public DateTime PairCodeExpiresAt { get; private set; }

        public event Action OnConfigChanged;
        public event Action<AuditEntry> OnAuditAdded;
        public event Action<ChatMessage> OnChatAdded;
        
        private readonly object _saveLock = new object();

        public readonly List<AuditEntry> AuditLogs = new List<AuditEntry>();
        public readonly List<ChatMessage> ChatHistory = new List<ChatMessage>();

        /// <summary>
        /// 32 * 1024 * 1024 = 33,554,432 characters. JSON longer than that fails to load.
        /// </summary>
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer { MaxJsonLength = 32 * 1024 * 1024 };

        /// <summary>
        /// Failure timestamps are kept per IP. Keys are never removed, and everything is lost on
        /// restart.
        /// </summary>
        private readonly System.Collections.Concurrent.ConcurrentDictionary<string, List<DateTime>> _failedLogins = new System.Collections.Concurrent.ConcurrentDictionary<string, List<DateTime>>();

        public ConfigManager(string baseDir)
        {
            BaseDir = baseDir;
            ConfigPath = Path.Combine(baseDir, "config.json");
            WebRoot = Path.Combine(baseDir, "web");
            // Prefere a cópia externa do APK; caso contrário usa a de runtime/.
            string embedded = Path.Combine(baseDir, "TalneTix.apk");
            string extracted = Path.Combine(ResourceLoader.GetAppDataRoot(), "runtime", "TalneTix.apk");
            ApkPath = File.Exists(embedded) ? embedded : extracted;

            LoadOrCreate();
            // The pair code is the persisted DirectAccessKey and never expires, so the link stays
            // valid across restarts until rotated.
            ActivePairCode = Data.DirectAccessKey;
            PairCodeExpiresAt = DateTime.MaxValue;
        }

        private void LoadOrCreate()
        {
            try
            {
                if (File.Exists(ConfigPath))
                {
                    string jsonRaw = File.ReadAllText(ConfigPath, Encoding.UTF8);
                    Data = _json.Deserialize<HostConfigData>(jsonRaw);
                }
            }
            catch { Data = null; File.Copy(ConfigPath, ConfigPath + ".bad", true); }

            // A missing, unreadable or unparsable file lands here. The fresh config then
            // overwrites the file; an unreadable or unparsable one is first kept as
            // config.json.bad (if even that copy fails, the start fails and nothing is lost).
            if (Data == null)
            {
                Data = new HostConfigData
                {
                    DeskId = GenerateDeskId(),
                    DeviceNickname = Environment.MachineName,
                    Port = 8480,
                    DiscoveryPort = 8481,
                    ServerSecret = RandomHex(32),
                    DirectAccessKey = RandomHex(12)
                };
                // The default 6-digit PIN is stored as the hint, so the dashboard can show it.
                string defaultPin = GenerateDigits(6);
                SetPasswordInternal(defaultPin, true);
                Save();
                AddAudit("INFO", "Configuração inicial criada com link direto permanente.");
            }
            else
            {
                // Configs on port 7070 are moved to 8480/8481. Empty secrets or IDs are filled in,
                // and the normalized file is written back.
                if (Data.Port == 7070) { Data.Port = 8480; Data.DiscoveryPort = 8481; }
                if (string.IsNullOrEmpty(Data.DeskId)) Data.DeskId = GenerateDeskId();
                if (string.IsNullOrEmpty(Data.ServerSecret)) Data.ServerSecret = RandomHex(32);
                if (string.IsNullOrEmpty(Data.DirectAccessKey)) Data.DirectAccessKey = RandomHex(12);
                if (Data.PairedDevices == null) Data.PairedDevices = new List<PairedDevice>();
                Save();
            }
        }

        public void Save()
        {
            // The lock serializes writes to the file. The event fires outside it, on the caller's
            // thread.
            lock (_saveLock)
            {
                string jsonRaw = _json.Serialize(Data);
                File.WriteAllText(ConfigPath, jsonRaw, Encoding.UTF8);
            }
            OnConfigChanged?.Invoke();
        }

        public void RotatePairCode()
        {
            // This changes only the link and QR code. Paired device tokens and session tickets do
            // not depend on this key.
            Data.DirectAccessKey = RandomHex(12);
            ActivePairCode = Data.DirectAccessKey;
            PairCodeExpiresAt = DateTime.MaxValue;
            Save();
            AddAudit("SECURITY", "Link de acesso direto e QR Code renovados manualmente.");
        }

        public void SetPassword(string newPassword, bool keepLocalPinDisplay)
        {
            // The 4-character minimum applies to the trimmed value, which is the one hashed.
            // VerifyPassword trims candidates the same way.
            if (string.IsNullOrWhiteSpace(newPassword) || newPassword.Trim().Length < 4) throw new ArgumentException("A senha/PIN deve ter pelo menos 4 caracteres.");
            SetPasswordInternal(newPassword.Trim(), keepLocalPinDisplay);
            Save();
            AddAudit("SECURITY", "PIN/Senha de acesso pessoal atualizado no PC.");
        }

        private void SetPasswordInternal(string plain, bool storeHint)
        {
            byte[] salt = new byte[16];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(salt);
            Data.PasswordSalt = Convert.ToBase64String(salt);
            Data.PasswordHash = HashPbkdf2(plain, salt);
            Data.DisplayPinHint = storeHint ? plain : "•••••••• (Senha personalizada)";
        }

        /// <summary>
        /// A call is allowed while fewer than 8 failures fall in the last 2 minutes; expired
        /// entries are pruned first. After 8 quick failures, the next attempt is allowed once the
        /// oldest is 2 minutes old. This only checks and never records.
        /// </summary>
        public bool CheckRateLimit(string ip)
        {
            string key = ip ?? "unknown";
            var q = _failedLogins.GetOrAdd(key, _ => new List<DateTime>());
            lock (q)
            {
                DateTime cutoff = DateTime.UtcNow.AddMinutes(-2);
                q.RemoveAll(t => t < cutoff);
                return q.Count < 8;
            }
        }

        public void RecordFailedLogin(string ip)
        {
            string key = ip ?? "unknown";
            var q = _failedLogins.GetOrAdd(key, _ => new List<DateTime>());
            // List<T> is not thread-safe, so each per-IP list is locked while it is changed.
            lock (q) { q.Add(DateTime.UtcNow); }
            AddAudit("WARN", "Tentativa de autenticação inválida vinda de " + key);
        }

        public bool VerifyPassword(string candidate)
        {
            if (string.IsNullOrEmpty(candidate) || string.IsNullOrEmpty(Data.PasswordSalt) || string.IsNullOrEmpty(Data.PasswordHash)) return false;
            byte[] salt = Convert.FromBase64String(Data.PasswordSalt);
            string hash = HashPbkdf2(candidate.Trim(), salt);
            return FixedTimeEquals(hash, Data.PasswordHash);
        }

        public bool VerifyPairCode(string code)
        {
            if (string.IsNullOrEmpty(code) || string.IsNullOrEmpty(ActivePairCode)) return false;
            return FixedTimeEquals(code.Trim(), ActivePairCode);
        }

        public string PairDevice(string deviceName, string ip, out PairedDevice deviceOut)
        {
            // The token is 24 random bytes (48 hex chars) and the ID 6 bytes (12 hex). Only the
            // hash is stored. The "id:token" string returned is the only copy of the plain token.
            string tokenPlain = RandomHex(24);
            string tokenHashStr = Sha256Hex(tokenPlain);
            string deviceId = RandomHex(6);
            string cleanName = string.IsNullOrWhiteSpace(deviceName) ? "Celular Pessoal" : deviceName.Trim();
            if (cleanName.Length > 48) cleanName = cleanName.Substring(0, 48);

            PairedDevice rec = new PairedDevice
            {
                Id = deviceId,
                Name = cleanName,
                TokenHash = tokenHashStr,
                PairedAt = DateTime.Now.ToString("dd/MM/yyyy HH:mm"),
                LastSeen = DateTime.Now.ToString("dd/MM/yyyy HH:mm"),
                LastIp = ip
            };
            lock(_saveLock)
            {
                // The add happens under _saveLock, so it cannot race with the enumeration in
                // AuthenticateDeviceToken or RevokeDevice.
                Data.PairedDevices.Add(rec);
            }
            Save();
            AddAudit("SECURITY", "Dispositivo pareado: " + cleanName + " (" + ip + ")");
            deviceOut = rec;
            return deviceId + ":" + tokenPlain; 
        }

        public PairedDevice AuthenticateDeviceToken(string compositeToken, string ip)
        {
            if (string.IsNullOrEmpty(compositeToken) || !compositeToken.Contains(":")) return null;
            // The split is at the first colon only. Hex IDs contain no colon, so the rest is the
            // whole token.
            string[] parts = compositeToken.Split(new[] { ':' }, 2);
            string deviceId = parts[0];
            string tokenHash = Sha256Hex(parts[1]);

            lock (_saveLock)
            {
                foreach (var d in Data.PairedDevices)
                {
                    // LastSeen and LastIp change in memory only. They reach disk at the next Save.
                    if (d.Id == deviceId && FixedTimeEquals(d.TokenHash, tokenHash))
                    {
                        d.LastSeen = DateTime.Now.ToString("dd/MM/yyyy HH:mm");
                        d.LastIp = ip;
                        return d;
                    }
                }
            }
            return null;
        }

        public string IssueSessionTicket(string deviceId, string deviceName, string ip)
        {
            // Ticket assinado com validade de 3650 dias.
            long expiry = DateTimeOffset.UtcNow.AddDays(3650).ToUnixTimeSeconds();
            // The packed form is "id|name|expiry|hmac", then base64url without padding. Escaping
            // the name keeps a '|' in it from adding a field. The 3650-day expiry is about 10
            // years.
            string raw = deviceId + "|" + Uri.EscapeDataString(deviceName ?? "Celular") + "|" + expiry.ToString();
            string sig = HmacHex(raw, Data.ServerSecret);
            string packed = raw + "|" + sig;
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(packed)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        public bool ValidateSessionTicket(string ticket, out string deviceId, out string deviceName)
        {
            deviceId = null; deviceName = null;
            if (string.IsNullOrEmpty(ticket)) return false;
            try
            {
                string b64 = ticket.Replace('-', '+').Replace('_', '/');
                // The padding is rebuilt from the length: remainder 2 gets "==", remainder 3 gets
                // "=". Remainder 1 is invalid base64, which throws and returns false.
                switch (b64.Length % 4) { case 2: b64 += "=="; break; case 3: b64 += "="; break; }
                string packed = Encoding.UTF8.GetString(Convert.FromBase64String(b64));
                string[] parts = packed.Split('|');
                if (parts.Length != 4) return false;
                string raw = parts[0] + "|" + parts[1] + "|" + parts[2];
                string sig = HmacHex(raw, Data.ServerSecret);
                // The signature is checked before expiry is parsed. Changing ServerSecret
                // invalidates every issued ticket.
                if (!FixedTimeEquals(parts[3], sig)) return false;
                long expiry = long.Parse(parts[2]);
                if (DateTimeOffset.UtcNow.ToUnixTimeSeconds() > expiry) return false;
                deviceId = parts[0];
                deviceName = Uri.UnescapeDataString(parts[1]);
                return true;
            }
            catch { return false; }
        }

        public void RevokeDevice(string id)
        {
            lock (_saveLock) { Data.PairedDevices.RemoveAll(d => d.Id == id); }
            Save();
            AddAudit("SECURITY", "Dispositivo removido da lista de confiança: " + id);
        }

        /// <summary>
        /// Only the newest 250 entries are kept, dropping the oldest first. Handlers run outside
        /// the lock, on the caller's thread.
        /// </summary>
        public void AddAudit(string level, string msg)
        {
            AuditEntry a = new AuditEntry { Time = DateTime.Now.ToString("HH:mm:ss"), Level = level, Message = msg };
            lock (AuditLogs)
            {
                AuditLogs.Add(a);
                if (AuditLogs.Count > 250) AuditLogs.RemoveAt(0);
            }
            OnAuditAdded?.Invoke(a);
        }

        public ChatMessage AddChat(string sender, string text)
        {
            // The 4-byte ID gives 8 hex chars and is random, not guaranteed unique. Only the
            // newest 100 messages are kept.
            ChatMessage m = new ChatMessage { Id = RandomHex(4), Sender = sender, Text = text, Time = DateTime.Now.ToString("HH:mm") };
            lock (ChatHistory)
            {
                ChatHistory.Add(m);
                if (ChatHistory.Count > 100) ChatHistory.RemoveAt(0);
            }
            OnChatAdded?.Invoke(m);
            return m;
        }

        public bool IsAutoStartEnabled()
        {
            try
            {
                using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", false))
                {
                    return key != null && key.GetValue("TorleZa") != null;
                }
            }
            catch { return false; }
        }

        public void SetAutoStart(bool enable, string exePath)
        {
            try
            {
                using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true))
                {
                    if (key == null) return;
                    // The path is quoted so spaces survive. "--minimized" makes login startup go
                    // to the tray.
                    if (enable) key.SetValue("TorleZa", "\"" + exePath + "\" --minimized");
                    else key.DeleteValue("TorleZa", false);
                }
                AddAudit("INFO", enable ? "Inicialização automática com o Windows ativada." : "Inicialização automática desativada.");
            }
            catch (Exception ex) { AddAudit("WARN", "Falha ao alterar inicialização: " + ex.Message); }
        }

        public static List<string> GetLocalIpv4Addresses()
        {
            List<string> res = new List<string>();
            try
            {
                var interfaces = NetworkInterface.GetAllNetworkInterfaces();
                foreach (var ni in interfaces)
                {
                    if (ni.OperationalStatus != OperationalStatus.Up || ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                    var props = ni.GetIPProperties();
                    foreach (var unicast in props.UnicastAddresses)
                    {
                        if (unicast.Address.AddressFamily == AddressFamily.InterNetwork)
                        {
                            string ipStr = unicast.Address.ToString();
                            if (!ipStr.StartsWith("169.254.") && !res.Contains(ipStr))
                            {
                                if (ipStr.StartsWith("192.168.") || ipStr.StartsWith("10.")) res.Insert(0, ipStr);
                                else res.Add(ipStr);
                            }
                        }
                    }
                }
            }
            catch { }
            if (res.Count == 0) res.Add("127.0.0.1");
            return res;
        }

        public static string GetPrimaryMacAddress()
        {
            try
            {
                var interfaces = NetworkInterface.GetAllNetworkInterfaces();
                foreach (var ni in interfaces)
                {
                    // The first active Ethernet or Wi-Fi adapter with a 6-byte address wins. The
                    // format is uppercase "AA:BB:CC:DD:EE:FF".
                    if (ni.OperationalStatus == OperationalStatus.Up && (ni.NetworkInterfaceType == NetworkInterfaceType.Ethernet || ni.NetworkInterfaceType == NetworkInterfaceType.Wireless80211))
                    {
                        byte[] macBytes = ni.GetPhysicalAddress().GetAddressBytes();
                        if (macBytes.Length == 6) return BitConverter.ToString(macBytes).Replace('-', ':');
                    }
                }
            }
            catch { }
            return "Indisponível";
        }

        private static string GenerateDeskId()
        {
            string digits = GenerateDigits(9);
            // Nine digits grouped 3-3-3, e.g. "482 019 377".
            return digits.Substring(0, 3) + " " + digits.Substring(3, 3) + " " + digits.Substring(6, 3);
        }

        private static string GenerateDigits(int len)
        {
            byte[] bytes = new byte[len];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
            StringBuilder sb = new StringBuilder(len);
            for (int i = 0; i < len; i++)
            {
                int val = bytes[i] % 10;
                // A leading zero becomes 4, so the first digit is never 0.
                if (i == 0 && val == 0) val = 4;
                sb.Append(val);
            }
            return sb.ToString();
        }

        public static string RandomHex(int byteLen)
        {
            byte[] bytes = new byte[byteLen];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
            StringBuilder sb = new StringBuilder(byteLen * 2);
            // Two lowercase hex chars per byte: RandomHex(12) gives 24 chars.
            foreach (var b in bytes) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }

        private static string HashPbkdf2(string password, byte[] salt)
        {
            // 60,000 iterations of PBKDF2-SHA256 with 32 output bytes, stored as 44 base64 chars.
            using (var pbkdf2 = new Rfc2898DeriveBytes(password, salt, 60000, HashAlgorithmName.SHA256))
            {
                return Convert.ToBase64String(pbkdf2.GetBytes(32));
            }
        }

        private static string Sha256Hex(string input)
        {
            using (var sha = SHA256.Create())
            {
                byte[] bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(input));
                StringBuilder sb = new StringBuilder(64);
                foreach (var b in bytes) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        public static string HmacHex(string data, string secret)
        {
            // The key is the UTF-8 bytes of the secret string as written, not decoded hex.
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secret)))
            {
                byte[] bytes = hmac.ComputeHash(Encoding.UTF8.GetBytes(data));
                StringBuilder sb = new StringBuilder(64);
                foreach (var b in bytes) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        private static bool FixedTimeEquals(string a, string b)
        {
            // A length mismatch returns early. Equal-length strings are compared in full without
            // stopping at the first difference.
            if (a == null || b == null || a.Length != b.Length) return false;
            int res = 0;
            for (int i = 0; i < a.Length; i++) res |= (a[i] ^ b[i]);
            return res == 0;
        }
    }
}
