using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;

namespace TorleZa
{
    /// <summary>
    /// Multi-provider reverse tunnel manager. 
    /// PRIMARY: Official Cloudflare Quick Tunnel (auto-downloads cloudflared.exe).
    /// FALLBACK: Built-in Windows OpenSSH reverse tunnel via localhost.run.
    /// </summary>
    public class TunnelService : IDisposable
    {
        private readonly ConfigManager _config;
        private Process _tunnelProc;
        private volatile bool _active;
        private volatile Thread _worker;

        /// <summary>
        /// True only on the worker of the latest StartTunnel. An older one, still in its retry
        /// pause when the tunnel was started again, ends instead of running beside the new one.
        /// </summary>
        private bool IsCurrentWorker => _active && _worker == Thread.CurrentThread;

        /// <summary>
        /// Only https URLs on these tunnel hosts count. Any other link printed by the tunnel
        /// process is ignored.
        /// </summary>
        private static readonly Regex UrlRegex = new Regex(@"https://[a-zA-Z0-9\-]+\.(trycloudflare\.com|lhr\.life|pinggy\.link|ngrok-free\.app)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        public string PublicUrl { get; private set; } = "";

        /// <summary>UPnP router-mapped direct P2P endpoint when available (http://public:port), empty otherwise.</summary>
        public string DirectWanUrl { get; private set; } = "";
        public string ProviderName { get; private set; } = "Inativo";
        public string StatusText { get; private set; } = "Iniciando rede global TalneTix...";
        public bool IsRunning => _active && _tunnelProc != null && !_tunnelProc.HasExited;

        public event Action OnStatusChanged;
        /// <summary>
        /// A manual-reset event releases every waiter once a URL is known. StartTunnel resets it so
        /// each new run waits afresh.
        /// </summary>
        private readonly ManualResetEvent _urlReadyEvent = new ManualResetEvent(false);

        /// <summary>Waits up to maxWaitMs for the tunnel public URL to become available.</summary>
        public string EnsurePublicUrlReady(int maxWaitMs = 9000)
        {
            // A known URL is returned without touching the tunnel. If no URL arrives within
            // maxWaitMs, the result is empty.
            if (!string.IsNullOrEmpty(PublicUrl)) return PublicUrl;
            // A started tunnel whose process is still starting or restarting has its worker; a
            // second StartTunnel would run two workers.
            if (!_active) StartTunnel();
            _urlReadyEvent.WaitOne(maxWaitMs);
            return PublicUrl;
        }

        public TunnelService(ConfigManager config)
        {
            _config = config;
        }

        public void StartTunnel()
        {
            if (IsRunning) return;
            // Clears a process that has already exited before the new run starts. StopTunnel also
            // raises OnStatusChanged once before the connecting status is set.
            StopTunnel();
            _active = true;
            _urlReadyEvent.Reset();
            PublicUrl = "";
            StatusText = "Conectando rota global segura (HTTPS/WSS)...";
            OnStatusChanged?.Invoke();

            _worker = new Thread(RunTunnelWorker) { IsBackground = true, Name = "TalneTixTunnelWorker" };
            _worker.Start();

            // UPnP gateway probe in background — never blocks tunnel startup or the code path
            new Thread(() =>
            {
                try
                {
                    // The first local IPv4 address is the mapping target. Any failure, including
                    // an empty list, is swallowed, so the tunnel run is never affected.
                    string lanIp = ConfigManager.GetLocalIpv4Addresses()[0];
                    string direct = UpnpNatMapper.TryMapDirectEndpoint(_config.Data.Port, lanIp);
                    if (!string.IsNullOrEmpty(direct))
                    {
                        DirectWanUrl = direct;
                        _config.AddAudit("INFO", "P2P Direto UPnP mapeado no roteador: " + direct);
                        OnStatusChanged?.Invoke();
                    }
                }
                catch { }
            }) { IsBackground = true }.Start();
        }

        public void StopTunnel()
        {
            _active = false;
            PublicUrl = "";
            ProviderName = "Desativado";
            StatusText = "Apenas Rede Local (Wi-Fi / Cabo)";
            // Exchange takes the process out exactly once, so two concurrent stop calls cannot
            // kill or dispose the same process twice.
            var old = Interlocked.Exchange(ref _tunnelProc, null);
            if (old != null)
            {
                try { if (!old.HasExited) old.Kill(); } catch { }
                try { old.Dispose(); } catch { }
            }
            OnStatusChanged?.Invoke();
        }

        private void RunTunnelWorker()
        {
            // Sets TLS 1.2 for the whole process before the HTTPS download of the tunnel binary.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            int port = _config.Data.Port;
            // Resolved once per worker. Each retry re-checks that the file exists and uses ssh if
            // it has gone.
            string cloudflaredPath = EnsureCloudflaredBinary();
            string sshPath = FindExe("ssh.exe") ?? @"C:\Windows\System32\OpenSSH\ssh.exe";

            while (IsCurrentWorker)
            {
                ProcessStartInfo psi = null;

                // cloudflared is preferred. ssh is used only when no cloudflared binary is
                // present.
                if (cloudflaredPath != null && File.Exists(cloudflaredPath))
                {
                    ProviderName = "TalneTix Global Edge (TLS)";
                    psi = new ProcessStartInfo
                    {
                        FileName = cloudflaredPath,
                        Arguments = "tunnel --url http://127.0.0.1:" + port + " --no-autoupdate",
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        CreateNoWindow = true
                    };
                }
                else if (File.Exists(sshPath))
                {
                    ProviderName = "OpenSSH HTTPS Edge";
                    psi = new ProcessStartInfo
                    {
                        FileName = sshPath,
                        Arguments = "-o StrictHostKeyChecking=accept-new -o ServerAliveInterval=30 -o ExitOnForwardFailure=yes -R 80:127.0.0.1:" + port + " nokey@localhost.run",
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        RedirectStandardInput = true,
                        CreateNoWindow = true
                    };
                }

                // With neither executable present, the worker ends and the service stays inactive
                // until StartTunnel is called again.
                if (psi == null)
                {
                    _active = false;
                    StatusText = "Rota externa indisponível neste ambiente.";
                    OnStatusChanged?.Invoke();
                    return;
                }

                Process proc = null;
                try
                {
                    proc = Process.Start(psi);
                    if (proc == null) break;
                    Process newer = Interlocked.Exchange(ref _tunnelProc, proc);
                    // A stop during Process.Start found no process to kill: this run kills its
                    // own, hands back a newer run's process if there is one, and ends.
                    if (!IsCurrentWorker) { Interlocked.CompareExchange(ref _tunnelProc, newer, proc); proc.Kill(); proc.Dispose(); break; }

                    // Both streams are parsed because the public URL may appear on stdout or
                    // stderr.
                    proc.OutputDataReceived += (s, e) => ParseOutputLine(e.Data);
                    proc.ErrorDataReceived += (s, e) => ParseOutputLine(e.Data);
                    proc.BeginOutputReadLine();
                    proc.BeginErrorReadLine();

                    // Blocks until tunnel exits/crashes
                    proc.WaitForExit();
                }
                catch (Exception ex)
                {
                    if (IsCurrentWorker) StatusText = "Reconectando rota externa (" + ex.Message + ")";
                }
                // The exited process is released here (StopTunnel may have released it already).
                if (proc != null) { Interlocked.CompareExchange(ref _tunnelProc, null, proc); proc.Dispose(); }

                // After the process exits while still active, the stale URL is cleared, waiters
                // wait for the next one, and the next attempt starts after 2.5 s. A tunnel that
                // keeps crashing therefore restarts at most about every 2.5 s.
                if (IsCurrentWorker)
                {
                    PublicUrl = "";
                    _urlReadyEvent.Reset();
                    Thread.Sleep(2500);
                }
            }
        }

        private void ParseOutputLine(string line)
        {
            if (string.IsNullOrEmpty(line)) return;
            Match m = UrlRegex.Match(line);
            // Only the first matching URL of a run is kept. Later matches are ignored until
            // PublicUrl is cleared.
            if (m.Success && string.IsNullOrEmpty(PublicUrl))
            {
                PublicUrl = m.Value.TrimEnd('/');
                StatusText = "Online na Internet • Pronto para Conexão por Código ou Conta";
                _urlReadyEvent.Set();
                _config.AddAudit("INFO", "Rota Internet ativa: " + PublicUrl);
                OnStatusChanged?.Invoke();
            }
        }

        private string EnsureCloudflaredBinary()
        {
            // 1. System binary
            string sysBin = FindExe("cloudflared.exe");
            if (sysBin != null) return sysBin;

            // 2. Local runtime cache
            string localBin = Path.Combine(ResourceLoader.EnsureRuntimeDirectory(), "cloudflared.exe");
            // A cached file counts only above 5 MiB (5,242,880 bytes). A smaller file, such as a
            // partial one, leads to a fresh download.
            if (File.Exists(localBin) && new FileInfo(localBin).Length > 5 * 1024 * 1024) return localBin;

            // 3. Auto-download official Cloudflare executable (1st run only)
            try
            {
                StatusText = "Preparando motor de rede global (1ª execução)...";
                OnStatusChanged?.Invoke();
                string url = "https://github.com/cloudflare/cloudflared/releases/latest/download/cloudflared-windows-amd64.exe";
                // The download goes to a .tmp file and is moved into place only after passing the
                // same size check.
                string tmp = localBin + ".tmp";
                using (WebClient wc = new WebClient())
                {
                    wc.Headers.Add("User-Agent", "TalneTix-Client/2.0");
                    wc.DownloadFile(url, tmp);
                }
                if (File.Exists(tmp) && new FileInfo(tmp).Length > 5 * 1024 * 1024)
                {
                    if (File.Exists(localBin)) File.Delete(localBin);
                    File.Move(tmp, localBin);
                    return localBin;
                }
            }
            catch { }
            // Any download or move failure yields null, and the worker then falls back to ssh.
            return null;
        }

        private static string FindExe(string exeName)
        {
            try
            {
                // PATH entries are searched in order and the first hit wins. Blank entries are
                // skipped.
                foreach (string p in ((Environment.GetEnvironmentVariable("PATH") ?? "").Split(';')))
                {
                    if (string.IsNullOrWhiteSpace(p)) continue;
                    string candidate = Path.Combine(p.Trim(), exeName);
                    if (File.Exists(candidate)) return candidate;
                }
            }
            catch { }
            return null;
        }

        public void Dispose()
        {
            StopTunnel();
        }
    }
}
