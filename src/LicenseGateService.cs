/*
 * Decides whether this program may accept remote connections by holding a lease that an authority
 * server signs with RSA and this machine checks. The constructor loads a cached lease from config,
 * and RefreshLeaseNow, ActivateLicenseKey and an optional ten-minute poll thread fetch new ones.
 * Each server reply goes through PostToAuthority, then TryValidateLease and
 * VerifyAuthoritySignatureDual, and then ApplyVerifiedServerResponse, which updates the public
 * state, writes the config cache, raises the events and may start an auto-update. AllowConnections
 * reads that state and checks the held lease again before it answers. The grouped state writes are
 * made under _stateLock.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.IO;
using Microsoft.Win32;

namespace TorleZa
{
    /// <summary>
    /// Premium Cycle Lease Gate with dual server fallback.
    /// Implements SHA256WithRSA digital signature verification for Premium lease validation.
    /// </summary>
    public sealed class LicenseGateService : IDisposable
    {
        /// <summary>
        /// PostToAuthority tries these in order and moves to the second only when the first throws
        /// or returns no JSON object.
        /// </summary>
        private static readonly string[] AuthorityEndpoints = new[]
        {
            "https://vendor.example/api/v1/gate.php",
            "https://vendor-backup.example/api/v1/gate.php"
        };

        // Hard-coded public RSA key to verify signatures from the Authority
        public const string AuthorityPublicKeyXml = "<RSAKeyValue><Modulus>voIjJfvJlsmA9Z+i6EOTADkjzulJ7lIYyZ/JxNAICsEr11Iv4gEGt1yVnEQbtdysHNhNCxcRs9R32z9HiMmTuuj/r5IFrzYEmzEXug7aChgjRQN3ZxEMTiWM7ssBsY6vM9F7jVkh9lk2ZTqbFef7/M5/sGFzCimYjX7+Q5q01++FXcM9P/l0+UFyuAn+eg0LVjH0nNikrMruZp58AE9jnJwdNGHoZiC5d20ZpCvSibGlQixjJlf2XDfTFcXHor2QdDDVqWnlHLIXBRNK8IlXbNvk/jtR6ORqpRclgcAvec5vIFd++RFuS8qNP4/nnLV9HLCVY82icE5gr6lJjw7PjQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        /// <summary>
        /// Sent with every request and in the User-Agent, and compared against the lease's minimum
        /// and latest versions to detect a discontinued or outdated build.
        /// </summary>
        public const string AppVersion = "2.4.1";

        /// <summary>
        /// Replaced by each Initialize call, so only the most recent instance is reachable here.
        /// </summary>
        public static LicenseGateService Current { get; private set; }

        /// <summary>
        /// In self-test mode no poll thread starts and AllowConnections returns true at once.
        /// </summary>
        public bool IsSelfTestMode { get; private set; }
        public string MachineHwid { get; private set; }
        public string ExeSha256 { get; private set; }

        // Active lease state
        public bool IsAllowed { get; private set; }
        /// <summary>
        /// These defaults hold until LoadCachedLeaseFromConfig or a verified server response
        /// overwrites them.
        /// </summary>
        public string CurrentStatus { get; private set; } = "ACCOUNT_REQUIRED";
        public string CurrentPlan { get; private set; } = "unregistered";
        public string StatusMessage { get; private set; } = "Crie ou entre na sua conta gratuita TalneTix para liberar o acesso remoto.";
        public string MinSupportedVersion { get; private set; } = "2.4.0";
        public string LatestVersion { get; private set; } = "2.4.1";
        public string UpdateUrl { get; private set; } = "https://vendor.example/downloads/TalneTix.exe";
        public string UpdateSha256 { get; private set; } = "";
        public string CheckoutUrl { get; private set; } = "https://vendor.example/#edicoes";
        /// <summary>
        /// Zero means no expiry is known, and logout resets it to zero.
        /// </summary>
        public long LicenseExpiresAtUnix { get; private set; } = 0;

        /// <summary>
        /// Status matches ignore case, so a lease status of "discontinued" also counts.
        /// </summary>
        public bool IsDiscontinued => string.Equals(CurrentStatus, "DISCONTINUED", StringComparison.OrdinalIgnoreCase);
        public bool NeedsLicenseKey => string.Equals(CurrentStatus, "LICENSE_REQUIRED", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Raised after every applied server response and after logout, outside _stateLock, so
        /// handlers can read the properties.
        /// </summary>
        public event Action OnGateStateChanged;
        /// <summary>
        /// Carries StatusMessage and is raised only when the new lease is not allowed, or on
        /// logout.
        /// </summary>
        public event Action<string> OnGateBlocked;

        private readonly ConfigManager _config;
        private readonly string _exePath;
        /// <summary>
        /// The limit of 4 * 1024 * 1024 = 4194304 characters applies both to serializing requests
        /// and to parsing replies.
        /// </summary>
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer { MaxJsonLength = 4 * 1024 * 1024 };
        
        /// <summary>
        /// Volatile because the poll thread reads it while Dispose clears it from another thread.
        /// </summary>
        private volatile bool _running = false;
        private System.Threading.Thread _pollThread;
        private readonly object _stateLock = new object();

        // Last known validated payload
        private string _activePayload = "";
        /// <summary>
        /// This payload and signature pair is the last verified lease, and AllowConnections checks
        /// it again on every call, so the lease expiry keeps being enforced.
        /// </summary>
        private string _activeSig = "";
        /// <summary>
        /// Set only by ApplyVerifiedServerResponse, and once it is true AllowConnections stops
        /// making its blocking first-time refresh.
        /// </summary>
        private bool _completedLiveCheckOnce = false;

        private LicenseGateService(ConfigManager config, string exePath, bool isSelfTest)
        {
            _config = config;
            _exePath = exePath ?? "";
            IsSelfTestMode = isSelfTest;

            // Ensure HttpWebRequest uses TLS 1.2 to prevent SSL handshake failures
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            MachineHwid = ComputeMachineHwid();
            ExeSha256 = ComputeExecutableSha256(_exePath);

            // Runs last because TryValidateLease compares the lease's HWID with MachineHwid, which
            // has to be computed first.
            LoadCachedLeaseFromConfig();
        }

        public static LicenseGateService Initialize(ConfigManager config, string exePath, bool isSelfTest)
        {
            Current = new LicenseGateService(config, exePath, isSelfTest);
            return Current;
        }

        /// <summary>
        /// Starts the background polling thread. Polls every 10 minutes to verify connection status.
        /// </summary>
        public void StartBackgroundChecks()
        {
            // Calling this a second time does nothing while the loop is running.
            if (_running || IsSelfTestMode) return;
            _running = true;

            // A background thread does not keep the process alive when it exits.
            _pollThread = new System.Threading.Thread(BackgroundLoop)
            {
                IsBackground = true,
                Name = "TalneTixAuthorityLeasePoll"
            };
            _pollThread.Start();
        }

        private void BackgroundLoop()
        {
            while (_running)
            {
                try
                {
                    // The first refresh runs at once, and any exception is swallowed so one failed
                    // check doesn't end the loop.
                    RefreshLeaseNow();
                }
                catch { }

                // wait 600s interval loop
                for (int i = 0; i < 600 && _running; i++)
                {
                    // Sleeping 600 one-second slices and checking _running each time means Dispose
                    // ends the loop about a second after the current wait started, not ten minutes
                    // later.
                    System.Threading.Thread.Sleep(1000);
                }
            }
        }

        private void LoadCachedLeaseFromConfig()
        {
            string email = (_config.Data.AccountEmail ?? "").Trim().ToLowerInvariant();
            // Without both an email and a vault id there is no account, so the cached lease is
            // ignored.
            if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(_config.Data.AccountVaultId))
            {
                CurrentStatus = "ACCOUNT_REQUIRED";
                IsAllowed = false;
                CurrentPlan = "unregistered";
                StatusMessage = "Crie ou entre na sua conta gratuita TalneTix para liberar o acesso remoto.";
                return;
            }

            // Try validating offline cached lease signature (cycle_exp check)
            if (!string.IsNullOrEmpty(_config.Data.CachedLeasePayload) && !string.IsNullOrEmpty(_config.Data.CachedLeaseSig))
            {
                ParsedAuthorityLease parsed;
                // The nonce is null because a cached lease came from an earlier exchange and its
                // nonce can't match a fresh one, but the signature, expiry window and HWID are
                // still checked.
                bool valid = TryValidateLease(_config.Data.CachedLeasePayload, _config.Data.CachedLeaseSig, null, out parsed);
                // The lease has to name the same account, compared without case against the
                // trimmed, lower-cased config email.
                if (valid && string.Equals(parsed.Email, email, StringComparison.OrdinalIgnoreCase))
                {
                    // If current app version is lower than server-reported minVersion, it is DISCONTINUED even offline
                    if (IsVersionLower(AppVersion, parsed.MinVersion))
                    {
                        // A signed minimum version above AppVersion marks the build discontinued
                        // before any lease state is loaded, so AllowConnections refuses it even
                        // offline; for example minVersion 2.5.0 against 2.4.1.
                        CurrentStatus = "DISCONTINUED";
                        IsAllowed = false;
                        CurrentPlan = "discontinued";
                        StatusMessage = "Esta versão do TalneTix foi descontinuada. Atualize para a versão v" + parsed.LatestVersion + ".";
                        return;
                    }

                    // The payload and signature are set together under the lock, so
                    // AllowConnections never snapshots a payload paired with another lease's
                    // signature.
                    lock (_stateLock)
                    {
                        _activePayload = _config.Data.CachedLeasePayload;
                        _activeSig = _config.Data.CachedLeaseSig;
                        CurrentStatus = parsed.Status;
                        IsAllowed = parsed.Allowed;
                        CurrentPlan = parsed.Plan;
                        MinSupportedVersion = parsed.MinVersion;
                        LatestVersion = parsed.LatestVersion;
                        UpdateSha256 = parsed.UpdateSha256;
                        // The expiry comes from the cached response value stored by
                        // ApplyVerifiedServerResponse, not from the lease's own expiry field.
                        LicenseExpiresAtUnix = _config.Data.CachedLicenseExpiresAt;
                        // Prefers the message saved with the cache and otherwise builds one from
                        // the Allowed flag.
                        StatusMessage = !string.IsNullOrEmpty(_config.Data.CachedPlanLabel) ? _config.Data.CachedPlanLabel : (parsed.Allowed ? "Conta verificada e ativa." : "Licença pendente.");
                    }
                }
                else
                {
                    // Cached lease expired or is forged/invalid
                    CurrentStatus = "CHECKING";
                    // An expired, mismatched or unverifiable cache leaves the gate closed until a
                    // live check succeeds.
                    IsAllowed = false;
                    StatusMessage = "Validando conta TalneTix online...";
                }
            }
            else
            {
                CurrentStatus = "CHECKING";
                IsAllowed = false;
                StatusMessage = "Validando conta TalneTix online...";
            }
        }

        public void ClearLeaseOnLogout()
        {
            // The in-memory lease is wiped before the config cache, so no reader sees an empty
            // cache paired with an active lease.
            lock (_stateLock)
            {
                _activePayload = "";
                _activeSig = "";
                CurrentStatus = "ACCOUNT_REQUIRED";
                IsAllowed = false;
                CurrentPlan = "unregistered";
                LicenseExpiresAtUnix = 0;
                StatusMessage = "Crie ou entre na sua conta gratuita TalneTix para liberar o acesso remoto.";
            }
            _config.Data.CachedLeasePayload = "";
            _config.Data.CachedLeaseSig = "";
            _config.Data.CachedPlanLabel = "";
            _config.Data.CachedLicenseExpiresAt = 0;
            // The license key is kept, so a later sign-in can still send it with check_lease.
            _config.Save();

            // The events are raised after the lock is released, and OnGateBlocked always fires
            // because logging out always closes the gate.
            OnGateStateChanged?.Invoke();
            OnGateBlocked?.Invoke(StatusMessage);
        }

        public bool RefreshLeaseNow()
        {
            // A fresh nonce for each call is echoed in the signed payload's seventh field, so an
            // older signed reply replayed to this request fails the nonce check.
            string nonce = ConfigManager.RandomHex(16);
            string email = (_config.Data.AccountEmail ?? "").Trim().ToLowerInvariant();
            string vaultId = _config.Data.AccountVaultId ?? "";

            // The license key stored in config goes along with every check, so the server can keep
            // seeing an activated annual key.
            var payloadObj = new Dictionary<string, object>
            {
                { "action", "check_lease" },
                { "email", email },
                { "vaultId", vaultId },
                { "hwid", MachineHwid },
                { "deviceName", _config.Data.DeviceNickname ?? Environment.MachineName },
                { "deskId", _config.Data.DeskId ?? "" },
                { "appVersion", AppVersion },
                { "exeSha256", ExeSha256 },
                { "licenseKey", _config.Data.LicenseKey ?? "" },
                { "nonce", nonce }
            };

            // The 7000 ms timeout applies to each endpoint attempt, so a call can wait through
            // both before it returns.
            var resp = PostToAuthority(payloadObj, 7000);
            // On a network failure or an ok value that is not true, the previous lease state stays
            // in place and false is returned.
            if (resp == null || !GetBool(resp, "ok"))
            {
                return false;
            }

            string payload = GetStr(resp, "payload");
            string sig = GetStr(resp, "signature");

            ParsedAuthorityLease parsed;
            bool valid = TryValidateLease(payload, sig, nonce, out parsed);

            if (!valid)
            {
                // Only a reply that fails validation is audited, and the held lease is left
                // unchanged.
                _config.AddAudit("SECURITY", "Assinatura RSA de autoridade inválida rejeitada pelo TalneTix.");
                return false;
            }

            // Success - update state
            ApplyVerifiedServerResponse(resp, payload, sig, parsed);
            return true;
        }

        /// <summary>
        /// Manually validate a Premium / Annual Software License Key with the Authority.
        /// </summary>
        public bool ActivateLicenseKey(string rawKey, out string feedbackMessage)
        {
            feedbackMessage = "";
            string cleanKey = (rawKey ?? "").Trim().ToUpperInvariant();
            // The length check also makes the Substring for the masked key below safe, because at
            // least 10 characters remain.
            if (string.IsNullOrEmpty(cleanKey) || cleanKey.Length < 10)
            {
                feedbackMessage = "Digite uma chave válida no formato DXO-XXXX-XXXX-XXXX-XXXX.";
                return false;
            }

            string email = (_config.Data.AccountEmail ?? "").Trim().ToLowerInvariant();
            string vaultId = _config.Data.AccountVaultId ?? "";
            if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(vaultId))
            {
                feedbackMessage = "Entre na sua conta TalneTix antes de ativar uma chave anual.";
                return false;
            }

            // This works like RefreshLeaseNow, but the action and the candidate key differ, and
            // the 9000 ms timeout is longer.
            string nonce = ConfigManager.RandomHex(16);
            var payloadObj = new Dictionary<string, object>
            {
                { "action", "activate_key" },
                { "email", email },
                { "vaultId", vaultId },
                { "hwid", MachineHwid },
                { "deviceName", _config.Data.DeviceNickname ?? Environment.MachineName },
                { "deskId", _config.Data.DeskId ?? "" },
                { "appVersion", AppVersion },
                { "exeSha256", ExeSha256 },
                { "licenseKey", cleanKey },
                { "nonce", nonce }
            };

            var resp = PostToAuthority(payloadObj, 9000);
            if (resp == null)
            {
                feedbackMessage = "Sem conexão com o servidor de licenças TalneTix. Verifique sua internet.";
                return false;
            }

            // When the server's error text is empty, a generic message is used instead.
            if (!GetBool(resp, "ok"))
            {
                feedbackMessage = GetStr(resp, "error");
                if (string.IsNullOrEmpty(feedbackMessage)) feedbackMessage = "Não foi possível ativar esta chave de licença.";
                return false;
            }

            string payload = GetStr(resp, "payload");
            string sig = GetStr(resp, "signature");
            ParsedAuthorityLease parsed;
            // A valid signature isn't enough here, because the lease also has to grant access,
            // which RefreshLeaseNow does not require.
            if (!TryValidateLease(payload, sig, nonce, out parsed) || !parsed.Allowed)
            {
                feedbackMessage = "Resposta de licença não passou na validação criptográfica RSA.";
                return false;
            }

            // The key is set before ApplyVerifiedServerResponse because that method calls Save
            // when the lease is allowed, which this branch guarantees, so the key is persisted.
            _config.Data.LicenseKey = cleanKey;
            ApplyVerifiedServerResponse(resp, payload, sig, parsed);

            feedbackMessage = StatusMessage;
            // A key such as DXO-AAAA-BBBB-CCCC-DDDD is audited as ****DDDD.
            string maskedKey = "****" + cleanKey.Substring(cleanKey.Length - 4);
            _config.AddAudit("SECURITY", "Chave de Licença Anual TalneTix ativada com sucesso (" + maskedKey + ").");
            return true;
        }

        private void ApplyVerifiedServerResponse(Dictionary<string, object> resp, string payload, string sig, ParsedAuthorityLease parsed)
        {
            // These four values are read from the response envelope outside the signed payload,
            // and an empty message, update URL or checkout URL keeps the value already held.
            string serverMsg = GetStr(resp, "message");
            string serverUpdateUrl = GetStr(resp, "updateUrl");
            string checkoutUrl = GetStr(resp, "checkoutUrl");
            long licenseExpiresAt = GetLong(resp, "licenseExpiresAt");

            lock (_stateLock)
            {
                _completedLiveCheckOnce = true;
                _activePayload = payload;
                _activeSig = sig;
                CurrentStatus = parsed.Status;
                IsAllowed = parsed.Allowed;
                CurrentPlan = parsed.Plan;
                MinSupportedVersion = parsed.MinVersion;
                LatestVersion = parsed.LatestVersion;
                UpdateSha256 = parsed.UpdateSha256;
                if (!string.IsNullOrEmpty(serverUpdateUrl)) UpdateUrl = serverUpdateUrl;
                if (!string.IsNullOrEmpty(checkoutUrl)) CheckoutUrl = checkoutUrl;
                // A missing licenseExpiresAt reads as 0 through GetLong, which clears any earlier
                // expiry.
                LicenseExpiresAtUnix = licenseExpiresAt;
                if (!string.IsNullOrEmpty(serverMsg)) StatusMessage = serverMsg;
            }

            // Persist cached state for offline resilience
            if (parsed.Allowed)
            {
                // Only an allowed lease is cached, so offline start-up can only restore an allowed
                // lease.
                _config.Data.CachedLeasePayload = payload;
                _config.Data.CachedLeaseSig = sig;
                _config.Data.CachedPlanLabel = StatusMessage;
                _config.Data.CachedLicenseExpiresAt = licenseExpiresAt;
                _config.Save();
            }
            else
            {
                // Blocked / Unregistered / License Required - clear cache
                if (!string.IsNullOrEmpty(_config.Data.CachedLeasePayload))
                {
                    _config.Data.CachedLeasePayload = "";
                    _config.Data.CachedLeaseSig = "";
                    // When the cache is cleared, the server's message is kept as the label, and
                    // Save runs only if there was a cached payload to clear.
                    _config.Data.CachedPlanLabel = StatusMessage;
                    _config.Save();
                }
            }

            OnGateStateChanged?.Invoke();
            if (!parsed.Allowed)
            {
                OnGateBlocked?.Invoke(StatusMessage);
            }

            // Autonomous background Auto-Update - download and replace .exe if outdated
            if (AutoUpdaterService.Current != null && IsVersionLower(AppVersion, parsed.LatestVersion))
            {
                if (!string.IsNullOrEmpty(parsed.UpdateSha256) && parsed.UpdateSha256.Length == 64 && parsed.UpdateSha256 != new string('0', 64))
                {
                    bool discontinued = string.Equals(parsed.Status, "DISCONTINUED", StringComparison.OrdinalIgnoreCase);
                    AutoUpdaterService.Current.StartBackgroundUpdate(parsed.LatestVersion, UpdateUrl, parsed.UpdateSha256, discontinued);
                }
            }
        }

        /// <summary>Fail-closed gate check used by connection gateways.</summary>
        public bool AllowConnections(out string reason)
        {
            reason = "";

            // Self-test mode skips every check below.
            if (IsSelfTestMode) return true;

            // Strictly disable local connection servers if this build is discontinued
            if (IsDiscontinued)
            {
                reason = "Esta versão do TalneTix (v" + AppVersion + ") foi descontinuada. Atualize para a versão v" + LatestVersion + " para conectar.";
                return false;
            }

            // The account check comes before any network call, so a signed-out machine never
            // contacts the server from here.
            string email = (_config.Data.AccountEmail ?? "").Trim().ToLowerInvariant();
            if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(_config.Data.AccountVaultId))
            {
                reason = "Conta gratuita obrigatória: abra o TalneTix no computador, clique no ícone de Conta e entre ou crie sua conta grátis.";
                return false;
            }

            // Fail closed if no lease is loaded and network is offline on first boot
            if (!_completedLiveCheckOnce && string.IsNullOrEmpty(_activePayload))
            {
                // Try live verify once synchronously if we don't have any state
                try { RefreshLeaseNow(); } catch { }
            }

            // Ensure live / foreground check also blocks connection if lease is DISCONTINUED
            if (IsDiscontinued)
            {
                // This is checked again because the synchronous refresh just above may have
                // applied a discontinued status.
                reason = "Esta versão do TalneTix (v" + AppVersion + ") foi descontinuada. O programa está atualizando para v" + LatestVersion + ".";
                return false;
            }

            // BLOCKED and LICENSE_REQUIRED each get their own reason text before the generic lease
            // check.
            if (string.Equals(CurrentStatus, "BLOCKED", StringComparison.OrdinalIgnoreCase))
            {
                reason = "Esta conta TalneTix foi suspensa pela administração.";
                return false;
            }

            if (NeedsLicenseKey)
            {
                reason = "Licença Anual necessária: abra Minha Conta no TalneTix e ative sua chave anual para continuar conectando.";
                return false;
            }

            string payload;
            string sig;
            // The pair is copied under the lock and validated outside it, so signature checking
            // does not hold the lock.
            lock (_stateLock)
            {
                payload = _activePayload;
                sig = _activeSig;
            }

            ParsedAuthorityLease parsed;
            // A null nonce is passed because the held lease came from an earlier request, and an
            // expiry more than 120 seconds past now makes the check fail even while IsAllowed is
            // still true.
            bool valid = TryValidateLease(payload, sig, null, out parsed);
            // Local version must not be lower than minVersion
            if (valid && parsed.Allowed && string.Equals(parsed.Email, email, StringComparison.OrdinalIgnoreCase) && !IsVersionLower(AppVersion, parsed.MinVersion))
            {
                return true;
            }

            // Falls back to a connectivity hint only when StatusMessage is empty.
            reason = !string.IsNullOrEmpty(StatusMessage) ? StatusMessage : "Validando sua conta TalneTix online. Verifique a conexão com a internet e tente novamente.";
            return false;
        }

        // ==========================================
        // Protocol Handlers & Crypto Signatures
        // ==========================================

        public bool TryValidateLease(string canonicalPayload, string sigBase64, string expectedNonceOrNull, out ParsedAuthorityLease parsed)
        {
            parsed = null;
            // An empty payload, which is what the held lease is after logout, fails here without
            // any crypto work.
            if (string.IsNullOrEmpty(canonicalPayload) || string.IsNullOrEmpty(sigBase64)) return false;

            // 1. Verify SHA256WithRSA digital signature (managed + native verifier)
            if (!VerifyAuthoritySignatureDual(canonicalPayload, sigBase64)) return false;

            // 2. Parse canonical payload fields
            string[] parts = canonicalPayload.Split('|');
            // The fields are: 0 the "v1" tag, 1 status, 2 allowed, 3 plan, 4 email, 5 HWID, 6
            // nonce, 7 minimum version, 8 latest version, 9 update hash, 10 epoch and 11 the
            // expiry in Unix seconds, and an extra '|' in any field changes the count and fails
            // here.
            if (parts.Length != 12 || parts[0] != "v1") return false;

            long leaseExp;
            if (!long.TryParse(parts[11], out leaseExp)) return false;

            // Check lease window (120s network tolerance bounds)
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // The lease is allowed 120 seconds of lateness: with now = 1000, an expiry of 880
            // passes and 879 fails.
            if (leaseExp < now - 120) return false;

            // 3. Match Hardware HWID
            string payloadHwid = parts[5];
            // An empty HWID field means the lease is not bound to one machine.
            if (!string.IsNullOrEmpty(payloadHwid))
            {
                if (!string.Equals(payloadHwid, MachineHwid, StringComparison.OrdinalIgnoreCase)) return false;
            }

            // 4. Verify challenge nonce
            if (!string.IsNullOrEmpty(expectedNonceOrNull))
            {
                // The nonce comparison is ordinal and exact, unlike the HWID comparison, which
                // ignores case.
                if (!string.Equals(parts[6], expectedNonceOrNull, StringComparison.Ordinal)) return false;
            }

            // Allowed is true only for the exact text "1".
            parsed = new ParsedAuthorityLease
            {
                VersionTag = parts[0],
                Status = parts[1],
                Allowed = parts[2] == "1",
                Plan = parts[3],
                Email = parts[4],
                Hwid = parts[5],
                Nonce = parts[6],
                MinVersion = parts[7],
                LatestVersion = parts[8],
                UpdateSha256 = parts[9],
                ProtocolEpoch = parts[10],
                LeaseExpUnix = leaseExp
            };
            return true;
        }

        /// <summary>
        /// Dual-source RSA verifier ensemble:
        /// 1. Managed .NET CryptoConfig CSP
        /// 2. Native AudioBridge verifier (when available)
        /// </summary>
        public static bool VerifyAuthoritySignatureDual(string canonicalPayload, string sigBase64)
        {
            if (string.IsNullOrEmpty(canonicalPayload) || string.IsNullOrEmpty(sigBase64)) return false;

            try
            {
                byte[] dataBytes = Encoding.UTF8.GetBytes(canonicalPayload);
                byte[] sigBytes = Convert.FromBase64String(sigBase64);
                // 256 bytes is the signature size for a 2048-bit RSA key, and any other length is
                // rejected before the key is loaded.
                if (sigBytes.Length != 256) return false;

                // Managed CryptoConfig CSP Verifier
                bool mgOk = false;
                using (var rsa = new RSACryptoServiceProvider(2048))
                {
                    // The public key is used without being kept in a CSP key container.
                    rsa.PersistKeyInCsp = false;
                    rsa.FromXmlString(AuthorityPublicKeyXml);
                    // Uses PKCS#1 v1.5 signature verification over the SHA-256 hash of the UTF-8
                    // bytes.
                    mgOk = rsa.VerifyData(dataBytes, CryptoConfig.MapNameToOID("SHA256"), sigBytes);
                }

                if (!mgOk) return false;

                // Native verifier
                if (AudioBridge.IsAvailable)
                {
                    // When AudioBridge.IsAvailable is true, its result must also be true, and
                    // otherwise the managed check decides alone.
                    bool nativeOk = AudioBridge.VerifyAuthoritySignatureNative(dataBytes, sigBytes);
                    if (!nativeOk) return false;
                }

                return true;
            }
            catch
            {
                // Bad Base64, a bad key or any failure inside the verifiers counts as an invalid
                // signature.
                return false;
            }
        }

        // ==========================================
        // HTTP Helpers & Dual Endpoint Fallback
        // ==========================================

        private Dictionary<string, object> PostToAuthority(Dictionary<string, object> payloadObj, int timeoutMs)
        {
            // The body is serialized once and sent unchanged to each endpoint.
            string bodyJson = _json.Serialize(payloadObj);
            byte[] bodyBytes = Encoding.UTF8.GetBytes(bodyJson);

            foreach (string url in AuthorityEndpoints)
            {
                try
                {
                    var req = (HttpWebRequest)WebRequest.Create(url);
                    req.Method = "POST";
                    req.Timeout = timeoutMs;
                    req.ReadWriteTimeout = timeoutMs;
                    req.ContentType = "application/json; charset=utf-8";
                    req.UserAgent = "TorleZa/" + AppVersion;
                    req.ContentLength = bodyBytes.Length;
                    // ContentLength is set before the stream is written, as HttpWebRequest
                    // requires for a body of known length.
                    using (var s = req.GetRequestStream()) s.Write(bodyBytes, 0, bodyBytes.Length);

                    // A non-success HTTP status throws from GetResponse, and the catch below moves
                    // on to the next endpoint.
                    using (var resp = (HttpWebResponse)req.GetResponse())
                    using (var reader = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    {
                        string raw = reader.ReadToEnd();
                        // A reply that parses to a dictionary is returned even when its ok value
                        // is false, so a refusal from the first server is never retried on the
                        // backup.
                        if (!string.IsNullOrWhiteSpace(raw) && raw.TrimStart().StartsWith("{"))
                        {
                            var d = _json.Deserialize<Dictionary<string, object>>(raw);
                            if (d != null) return d;
                        }
                    }
                }
                catch { }
            }

            // Null means every endpoint failed or returned something other than a JSON object.
            return null;
        }

        public static string ComputeMachineHwid()
        {
            string mg = "";
            try
            {
                // The 64-bit registry view is opened explicitly, so a 32-bit process reads the
                // same MachineGuid.
                using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey rk = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography", false))
                {
                    if (rk != null) mg = Convert.ToString(rk.GetValue("MachineGuid")) ?? "";
                }
            }
            catch { }

            // If the registry read fails, the value still hashes the machine name and processor
            // count, so renaming the machine or changing its CPU count changes the HWID and breaks
            // HWID-bound leases.
            string stable = "talnetix-hwid-v1|" + mg + "|" + Environment.MachineName + "|" + Environment.ProcessorCount.ToString();
            using (SHA256 sha = SHA256.Create())
            {
                byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes(stable));
                StringBuilder sb = new StringBuilder(32);
                // The first 16 of the 32 hash bytes become 32 uppercase hex characters.
                for (int i = 0; i < 16; i++) sb.Append(h[i].ToString("X2"));
                return sb.ToString();
            }
        }

        public static string ComputeExecutableSha256(string path)
        {
            // A missing file gives an empty hash, which is sent as exeSha256.
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return "";

            // Native SHA256 calculation
            string nativeSha = AudioBridge.ComputeFileSha256Native(path);
            // A native result counts only when it is 64 characters long, and it is lower-cased to
            // match the managed output.
            if (!string.IsNullOrEmpty(nativeSha) && nativeSha.Length == 64) return nativeSha.ToLowerInvariant();

            try
            {
                // FileShare.ReadWrite lets the file open while another handle has it open for
                // writing.
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (SHA256 sha = SHA256.Create())
                {
                    byte[] hash = sha.ComputeHash(stream);
                    StringBuilder sb = new StringBuilder(64);
                    foreach (byte b in hash) sb.Append(b.ToString("x2"));
                    return sb.ToString();
                }
            }
            catch { return ""; }
        }

        public static bool IsVersionLower(string currentVer, string targetVer)
        {
            // Both strings go through NormalizeVer, and if either fails to parse the result is
            // false, so an unparsable minimum version never marks a build discontinued.
            Version vCur, vTarget;
            if (Version.TryParse(NormalizeVer(currentVer), out vCur) &&
                Version.TryParse(NormalizeVer(targetVer), out vTarget))
            {
                // Components that are left out compare as lower, so "2.4" is lower than "2.4.0".
                return vCur < vTarget;
            }
            return false;
        }

        private static string NormalizeVer(string v)
        {
            if (string.IsNullOrWhiteSpace(v)) return "0.0.0";
            // Only leading 'v' or 'V' letters are removed, and "v2.4.1-beta" becomes "2.4.1".
            string s = v.Trim().TrimStart('v', 'V');
            int dash = s.IndexOf('-');
            // Text from a dash onward is dropped only when the dash is not the first character.
            if (dash > 0) s = s.Substring(0, dash);
            return s;
        }

        private static string GetStr(Dictionary<string, object> d, string k)
        {
            // A missing key or a null value gives an empty string.
            if (d == null || !d.ContainsKey(k) || d[k] == null) return "";
            return Convert.ToString(d[k]);
        }

        private static bool GetBool(Dictionary<string, object> d, string k)
        {
            if (d == null || !d.ContainsKey(k) || d[k] == null) return false;
            // Accepts a JSON boolean or the text "true" or "false", and any other value reads as
            // false.
            try { return Convert.ToBoolean(d[k]); } catch { return false; }
        }

        private static long GetLong(Dictionary<string, object> d, string k)
        {
            if (d == null || !d.ContainsKey(k) || d[k] == null) return 0;
            // A missing or unconvertible value reads as 0.
            try { return Convert.ToInt64(d[k]); } catch { return 0; }
        }

        public void Dispose()
        {
            // Only stops the poll loop at its next check, and the lease state and config cache are
            // left in place.
            _running = false;
        }
    }
}
