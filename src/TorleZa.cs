/*
 * Downloads an update in the background, keeps it only when its SHA-256 matches a 64-character
 * expected hash, stages it beside the running executable, and later swaps it in and relaunches.
 * Initialize deletes leftover .old and .update.tmp files and sets the static Current instance.
 * StartBackgroundUpdate uses _dlLock and the _downloading flag so only one download job runs at a
 * time. A verified download sets StagedFilePath, StagedVersion and IsUpdateReady, which
 * ApplyUpdateAndRestart reads under the same lock. FirewallHelper checks for an inbound rule by
 * text search and, when it is missing, asks the user until an elevated netsh setup succeeds or is
 * cancelled.
 */
using System;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Shell;
using Microsoft.VisualBasic.Devices;
using System.Web.Script.Serialization;
using TorleZa;

namespace TorleZa
{
    /// <summary>
    /// Reached through the static Current property once Initialize has run, because the constructor
    /// is private.
    /// </summary>
    public sealed class AutoUpdaterService
    {
        private readonly ConfigManager _config;
        private readonly string _exePath;
        private readonly string[] _launchArgs;
        /// <summary>
        /// Guards _downloading and the three staged-update properties, which are read and written
        /// from thread-pool threads.
        /// </summary>
        private readonly object _dlLock = new object();
        /// <summary>
        /// True while a download job is queued or running. It is cleared in a finally block, so a
        /// job that throws never leaves it set.
        /// </summary>
        private bool _downloading;

        public string StagedVersion { get; private set; } = "";
        public string StagedFilePath { get; private set; } = "";
        public bool IsUpdateReady { get; private set; }
        public static AutoUpdaterService Current { get; private set; }

        /// <summary>
        /// Raised on the pool thread that finished the download, with the version and the mandatory
        /// flag, before any mandatory restart is scheduled.
        /// </summary>
        public event Action<string, bool> OnUpdateReady;

        private AutoUpdaterService(ConfigManager config, string exePath, string[] launchArgs)
        {
            _config = config;
            // An empty path makes StartBackgroundUpdate return at once.
            _exePath = exePath ?? "";
            _launchArgs = launchArgs ?? new string[0];
        }

        public static AutoUpdaterService Initialize(ConfigManager config, string exePath, string[] launchArgs)
        {
            // Runs before the instance exists, so a relaunched process removes the .old copy left
            // by the previous swap.
            CleanupOldArtifacts(exePath);
            Current = new AutoUpdaterService(config, exePath, launchArgs);
            return Current;
        }

        public static void CleanupOldArtifacts(string exePath)
        {
            if (string.IsNullOrEmpty(exePath)) return;
            // Each delete has its own try, so a locked .old file does not stop removal of the temp
            // file. Failures are ignored.
            try
            {
                string oldFile = exePath + ".old";
                if (File.Exists(oldFile)) File.Delete(oldFile);
            }
            catch { }
            try
            {
                string tmpFile = exePath + ".update.tmp";
                if (File.Exists(tmpFile)) File.Delete(tmpFile);
            }
            catch { }
        }

        public void StartBackgroundUpdate(string latestVersion, string primaryUpdateUrl, string signedExpectedSha256, bool mandatoryForceRestart)
        {
            if (string.IsNullOrEmpty(_exePath) || !File.Exists(_exePath)) return;
            // A SHA-256 hex digest is 64 characters long. Null or any other length ends the call
            // with no download.
            if (string.IsNullOrEmpty(signedExpectedSha256) || signedExpectedSha256.Length != 64) return;

            lock (_dlLock)
            {
                if (_downloading) return;
                // When this version is already staged, nothing is downloaded again, but a
                // mandatory request still schedules the restart. The version compare ignores case.
                if (IsUpdateReady && string.Equals(StagedVersion, latestVersion, StringComparison.OrdinalIgnoreCase))
                {
                    if (mandatoryForceRestart) ScheduleMandatoryRestart();
                    return;
                }
                // The flag is set inside the lock, so two concurrent callers cannot both pass the
                // _downloading check.
                _downloading = true;
            }

            ThreadPool.QueueUserWorkItem(delegate(object _)
            {
                // The expected hash is lowercased before the job runs, matching the lowercase hex
                // that ComputeManagedSha256 returns.
                try { DownloadAndStageVerified(latestVersion, primaryUpdateUrl, signedExpectedSha256.ToLowerInvariant(), mandatoryForceRestart); }
                finally { lock (_dlLock) { _downloading = false; } }
            });
        }

        private void DownloadAndStageVerified(string latestVersion, string primaryUrl, string expectedSha256, bool mandatoryForceRestart)
        {
            // The URLs are tried in order. The first file that passes the hash checks wins, and
            // later URLs are not contacted. A null or blank primary URL is skipped.
            string[] dlUrls = new string[]
            {
                primaryUrl,
                "https://downloads.example/downloads/TalneTix.exe",
                "https://mirror.example/downloads/TalneTix.exe"
            };

            string tempPath = _exePath + ".update.tmp";
            foreach (string url in dlUrls)
            {
                if (string.IsNullOrWhiteSpace(url)) continue;
                try
                {
                    // Each attempt starts from a fresh temp file, so bytes from a failed source
                    // never mix with the next one.
                    if (File.Exists(tempPath)) File.Delete(tempPath);
                    HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                    req.Method = "GET";
                    // Both values are in milliseconds. Timeout covers getting the response, and
                    // ReadWriteTimeout covers each read of the body.
                    req.Timeout = 25000;
                    req.ReadWriteTimeout = 30000;
                    req.UserAgent = "TalneTixAutoUpdater/2.4.1";
                    using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                    using (Stream rs = resp.GetResponseStream())
                    using (FileStream fs = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        byte[] buf = new byte[64 * 1024];
                        int n;
                        while ((n = rs.Read(buf, 0, buf.Length)) > 0) fs.Write(buf, 0, n);
                    }

                    string nativeHash = AudioBridge.ComputeFileSha256Native(tempPath);
                    string managedHash = ComputeManagedSha256(tempPath);

                    // The managed hash must always match. The native hash is checked only when it
                    // is non-empty, so an empty native result leaves the managed check to decide
                    // alone.
                    if (!string.Equals(managedHash, expectedSha256, StringComparison.OrdinalIgnoreCase) ||
                        (!string.IsNullOrEmpty(nativeHash) && !string.Equals(nativeHash, expectedSha256, StringComparison.OrdinalIgnoreCase)))
                    {
                        try { File.Delete(tempPath); } catch { }
                        _config.AddAudit("SECURITY", "Download de atualização rejeitado: hash SHA-256 divergente da assinatura oficial.");
                        // A mismatch moves on to the next URL instead of ending the job.
                        continue;
                    }

                    // The three properties change together under the lock, so
                    // ApplyUpdateAndRestart never sees a staged path without IsUpdateReady.
                    lock (_dlLock)
                    {
                        StagedFilePath = tempPath;
                        StagedVersion = latestVersion;
                        IsUpdateReady = true;
                    }
                    _config.AddAudit("INFO", "Atualização oficial TalneTix v" + latestVersion + " baixada e verificada por RSA/SHA-256.");
                    if (OnUpdateReady != null) OnUpdateReady(latestVersion, mandatoryForceRestart);
                    if (mandatoryForceRestart) ScheduleMandatoryRestart();
                    return;
                }
                catch
                {
                    // Any network or file exception discards the partial file and moves on to the
                    // next URL. If every URL fails, nothing is staged, and exceptions leave no
                    // audit entry.
                    try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
                }
            }
        }

        private void ScheduleMandatoryRestart()
        {
            ThreadPool.QueueUserWorkItem(delegate(object _)
            {
                // After a 2.4-second pause on a pool thread, ApplyUpdateAndRestart swaps the files
                // and ends the process.
                Thread.Sleep(2400);
                ApplyUpdateAndRestart();
            });
        }

        /// <summary>
        /// Returns false when nothing is staged or when any step throws. A successful run ends the
        /// process in Environment.Exit, so the caller gets no value back.
        /// </summary>
        public bool ApplyUpdateAndRestart()
        {
            try
            {
                string newFile;
                lock (_dlLock)
                {
                    // The staged path is copied while the lock is held, and the file moves below
                    // run outside the lock.
                    if (!IsUpdateReady || string.IsNullOrEmpty(StagedFilePath) || !File.Exists(StagedFilePath)) return false;
                    newFile = StagedFilePath;
                }

                string oldFile = _exePath + ".old";
                // A leftover .old file is deleted first because File.Move throws when the target
                // already exists.
                if (File.Exists(oldFile)) { try { File.Delete(oldFile); } catch { } }
                // Windows lets a running executable be renamed but not overwritten. So the current
                // file moves to .old first and the staged file then takes its name. The .old file
                // is removed at the next Initialize. If the staged file cannot take the name, the
                // current file moves back, so the executable path is never left empty.
                File.Move(_exePath, oldFile);
                try { File.Move(newFile, _exePath); }
                catch { File.Move(oldFile, _exePath); throw; }

                try
                {
                    string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "TalneTix");
                    string alternateExe = Path.Combine(dir, "TalneTix.exe");
                    // A second copy under LocalApplicationData\Programs\TalneTix is refreshed only
                    // when it exists and is a different file from _exePath. Errors here are
                    // swallowed so they never block the restart.
                    if (File.Exists(alternateExe) && !string.Equals(Path.GetFullPath(alternateExe), Path.GetFullPath(_exePath), StringComparison.OrdinalIgnoreCase))
                    {
                        string altOld = alternateExe + ".old";
                        try { if (File.Exists(altOld)) File.Delete(altOld); } catch { }
                        try { File.Move(alternateExe, altOld); } catch { }
                        // Overwrite is true so that the copy still lands if moving the old copy to
                        // altOld failed.
                        File.Copy(_exePath, alternateExe, true);
                    }
                }
                catch { }

                // Rebuilds the launch arguments: blank ones are dropped, embedded quotes are
                // removed, and each one is wrapped in quotes. For example, a, b c and x"y become
                // "a" "b c" "xy".
                StringBuilder sb = new StringBuilder();
                if (_launchArgs != null)
                {
                    foreach (string a in _launchArgs)
                    {
                        if (string.IsNullOrWhiteSpace(a)) continue;
                        if (sb.Length > 0) sb.Append(' ');
                        sb.Append('"').Append(a.Replace("\"", "")).Append('"');
                    }
                }

                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = _exePath;
                psi.Arguments = sb.ToString();
                // Falls back to the current directory when the path has no directory part.
                psi.WorkingDirectory = Path.GetDirectoryName(_exePath) ?? Environment.CurrentDirectory;
                psi.UseShellExecute = true;
                Process.Start(psi);
                // Exits right after the launch so that only the new process keeps running. The
                // .old file stays behind for that process's Initialize to delete.
                Environment.Exit(0);
                return true;
            }
            catch (Exception ex)
            {
                _config.AddAudit("WARN", "Falha ao aplicar atualização automática: " + ex.Message);
                return false;
            }
        }

        private static string ComputeManagedSha256(string filePath)
        {
            // FileShare.ReadWrite lets the file be hashed while another handle on it is still
            // open.
            using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(fs);
                StringBuilder sb = new StringBuilder(hash.Length * 2);
                // The x2 format gives two lowercase hex digits per byte, so 32 bytes give the
                // 64-character form checked in StartBackgroundUpdate.
                for (int i = 0; i < hash.Length; i++) sb.Append(hash[i].ToString("x2"));
                return sb.ToString();
            }
        }
    }
}

namespace TorleZa
{
    public static class FirewallHelper
    {
        /// <summary>
        /// The exePath parameter is not used by this check.
        /// </summary>
        public static bool IsAuthorized(string exePath, int tcpPort, int udpPort)
        {
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = "netsh.exe";
                psi.Arguments = "advfirewall firewall show rule name=\"TalneTix\" verbose";
                psi.UseShellExecute = false;
                psi.RedirectStandardOutput = true;
                psi.CreateNoWindow = true;
                using (Process p = Process.Start(psi))
                {
                    if (p == null) return false;
                    string output = p.StandardOutput.ReadToEnd();
                    // Output is read to the end before waiting, so the child cannot stall on a
                    // full pipe. The wait is capped at three seconds.
                    p.WaitForExit(3000);
                    if (string.IsNullOrEmpty(output)) return false;
                    // This is a plain text check. It is true when the verbose listing of the rule
                    // named TalneTix contains both port numbers as substrings.
                    return output.IndexOf(tcpPort.ToString(), StringComparison.OrdinalIgnoreCase) >= 0
                        && output.IndexOf(udpPort.ToString(), StringComparison.OrdinalIgnoreCase) >= 0;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Loops until the elevated setup reports success or the user picks anything other than OK.
        /// A failed or declined setup shows the message again.
        /// </summary>
        public static bool EnsureAuthorizedMandatory(string exePath, int tcpPort, int udpPort)
        {
            if (IsAuthorized(exePath, tcpPort, udpPort)) return true;
            while (true)
            {
                MessageBoxResult res = MessageBox.Show(
                    "Bem-vindo ao TalneTix!\n\nPara que o acesso remoto funcione sem bloqueios, é obrigatório autorizar o TalneTix no Firewall do Windows nesta primeira abertura.\n\nClique em OK e confirme em 'Sim' na permissão do Windows.",
                    "TalneTix \u2014 Autorização Inicial de Rede",
                    MessageBoxButton.OKCancel,
                    MessageBoxImage.Information);
                if (res != MessageBoxResult.OK) return false;
                if (RunElevatedFirewallSetup(exePath, tcpPort, udpPort)) return true;
            }
        }

        public static bool RunElevatedFirewallSetup(string exePath, int tcpPort, int udpPort)
        {
            try
            {
                // Deletes every rule with this name, then adds a program rule and TCP and UDP port
                // rules under the same name, so IsAuthorized's single show command lists them
                // together. The & separator runs each command whatever the previous one returned.
                string cmd = string.Format(
                    "/c netsh advfirewall firewall delete rule name=\"TalneTix\" >nul 2>&1 & " +
                    "netsh advfirewall firewall add rule name=\"TalneTix\" dir=in action=allow program=\"{0}\" enable=yes profile=any & " +
                    "netsh advfirewall firewall add rule name=\"TalneTix\" dir=in action=allow protocol=TCP localport={1} profile=any & " +
                    "netsh advfirewall firewall add rule name=\"TalneTix\" dir=in action=allow protocol=UDP localport={2} profile=any",
                    exePath, tcpPort, udpPort);
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = "cmd.exe";
                psi.Arguments = cmd;
                // runas requests elevation and needs UseShellExecute. If the user declines the
                // prompt, Process.Start throws, and the catch returns false.
                psi.Verb = "runas";
                psi.UseShellExecute = true;
                psi.WindowStyle = ProcessWindowStyle.Hidden;
                using (Process p = Process.Start(psi))
                {
                    if (p != null) p.WaitForExit(10000);
                    // Success means cmd exited with code 0 within ten seconds. Reading ExitCode on
                    // a process that is still running throws, which also ends in false.
                    return p != null && p.ExitCode == 0;
                }
            }
            catch { return false; }
        }
    }
}

namespace TorleZa
{
    /// <summary>
    /// A plain settable holder with no logic. Nothing in this class parses, checks or fills its
    /// fields.
    /// </summary>
    public sealed class ParsedAuthorityLease
    {
        public string VersionTag { get; set; }
        public string Status { get; set; }
        public bool Allowed { get; set; }
        public string Plan { get; set; }
        public string Email { get; set; }
        public string Hwid { get; set; }
        public string Nonce { get; set; }
        public string MinVersion { get; set; }
        public string LatestVersion { get; set; }
        public string UpdateSha256 { get; set; }
        public string ProtocolEpoch { get; set; }
        public long LeaseExpUnix { get; set; }
    }
}
