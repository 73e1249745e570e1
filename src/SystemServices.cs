/*
 * Serves a remote client with facts about this PC and with actions on it. It answers UDP discovery
 * probes on a background thread and builds stats snapshots of RAM, CPU, uptime, battery,
 * AudioBridge volume, drives and nvidia-smi GPU figures. It also lists quick folders, directory
 * contents and processes, zips folders into the temp directory, ends processes, opens items
 * through the shell, and reads or writes the clipboard. The DTOs are plain carriers filled by
 * these methods. CPU and GPU readings are cached in fields and refreshed at most every 0.8 s and
 * 2.5 s. Dispose stops the discovery thread by clearing _running and closing its socket.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace TorleZa
{
    /// <summary>
    /// One directory-listing row: folders carry Size 0 and an empty Ext, and Modified is
    /// preformatted as dd/MM/yyyy HH:mm.
    /// </summary>
    public class FileEntryDto
    {
        public string Name { get; set; }
        public string FullPath { get; set; }
        public bool IsDir { get; set; }
        public long Size { get; set; }
        public string Modified { get; set; }
        public string Ext { get; set; }
    }

    /// <summary>
    /// Used both for named folders, where SubInfo repeats the path, and for drives, where SubInfo
    /// holds free-space text.
    /// </summary>
    public class QuickPathDto
    {
        public string Label { get; set; }
        public string Icon { get; set; }
        public string Path { get; set; }
        public string SubInfo { get; set; }
    }

    /// <summary>
    /// MemoryMb is the working set in MiB to one decimal; HasWindow is true when the main window
    /// title is not blank.
    /// </summary>
    public class ProcessDto
    {
        public int Pid { get; set; }
        public string Name { get; set; }
        public string Title { get; set; }
        public double MemoryMb { get; set; }
        public bool HasWindow { get; set; }
    }

    /// <summary>
    /// GPU fields hold the last figures read from nvidia-smi, or 0 and empty if none were ever
    /// read.
    /// </summary>
    public class SystemStatsDto
    {
        public string HostName { get; set; }
        public string OsVersion { get; set; }
        public double CpuPercent { get; set; }
        public double RamUsedGb { get; set; }
        public double RamTotalGb { get; set; }
        public double RamPercent { get; set; }
        public string Uptime { get; set; }
        public int BatteryPercent { get; set; }
        public bool IsCharging { get; set; }
        public int VolumePercent { get; set; }
        public bool IsMuted { get; set; }
        public string GpuName { get; set; }
        public int GpuTempC { get; set; }
        public int GpuLoadPercent { get; set; }
        public int VramUsedMb { get; set; }
        public int VramTotalMb { get; set; }
        public List<QuickPathDto> Drives { get; set; }
    }

    public class SystemServices : IDisposable
    {
        private readonly ConfigManager _config;
        /// <summary>
        /// Null when the counter cannot be created or primed; SampleCpuPercent then falls back to
        /// summing process times.
        /// </summary>
        private PerformanceCounter _cpuCounter;
        private readonly Microsoft.VisualBasic.Devices.ComputerInfo _compInfo = new Microsoft.VisualBasic.Devices.ComputerInfo();
        private UdpClient _udpServer;
        /// <summary>
        /// Volatile because StartDiscoveryResponder and Dispose write it while the discovery thread
        /// reads it in its loop.
        /// </summary>
        private volatile bool _running = false;

        /// <summary>
        /// These three fields hold the state of the fallback CPU sampler: the last result and the
        /// baseline it compares against.
        /// </summary>
        private double _cachedCpu = 0;
        private DateTime _lastCpuSampleTime = DateTime.UtcNow;
        private TimeSpan _lastTotalProcTime = TimeSpan.Zero;
        private int _gpuTemp = 0;
        private int _gpuLoad = 0;
        private int _vramUsed = 0;
        private int _vramTotal = 0;
        private string _gpuName = "";
        /// <summary>
        /// MinValue makes the first SampleGpuStats call run at once.
        /// </summary>
        private DateTime _lastGpuSampleTime = DateTime.MinValue;

        public SystemServices(ConfigManager config)
        {
            _config = config;
            // The first NextValue of a rate counter returns 0, so it is read once here to make the
            // next read meaningful.
            try { _cpuCounter = new PerformanceCounter("Processor", "% Processor Time", "_Total", true); _cpuCounter.NextValue(); } catch { _cpuCounter = null; }
        }

        /// <summary>
        /// The _running check stops a second thread from starting while one runs, but it is not
        /// locked.
        /// </summary>
        public void StartDiscoveryResponder()
        {
            if (_running) return;
            _running = true;
            var t = new Thread(DiscoveryLoop) { IsBackground = true, Name = "TalneTixDiscovery" };
            t.Start();
        }

        private void DiscoveryLoop()
        {
            try
            {
                _udpServer = new UdpClient(_config.Data.DiscoveryPort);
                _udpServer.EnableBroadcast = true;
                // Each Receive overwrites this with the sender's endpoint, and the reply goes back
                // there.
                IPEndPoint remote = new IPEndPoint(IPAddress.Any, 0);
                while (_running)
                {
                    try
                    {
                        byte[] data = _udpServer.Receive(ref remote);
                        string msg = Encoding.UTF8.GetString(data).Trim();
                        if (msg.StartsWith("TALNETIX_DISCOVER"))
                        {
                            // Doubled braces are literal braces. Example: nickname Sala "PC" and
                            // port 5000 give {"type":"TALNETIX_HOST","deskId":...,"name":"Sala
                            // \"PC\"","port":5000}.
                            string response = string.Format("{{\"type\":\"TALNETIX_HOST\",\"deskId\":\"{0}\",\"name\":\"{1}\",\"port\":{2}}}",
                                EscapeJson(_config.Data.DeskId), EscapeJson(_config.Data.DeviceNickname), _config.Data.Port);
                            byte[] resp = Encoding.UTF8.GetBytes(response);
                            _udpServer.Send(resp, resp.Length, remote);
                        }
                    }
                    // A socket error on one datagram (such as a reset from a client whose port
                    // has closed) skips it; the socket closed by Dispose ends the loop.
                    catch (SocketException) when (_running) { }
                }
            }
            // A failed bind ends the responder; it can then be started again.
            catch { _running = false; }
        }

        public SystemStatsDto GetSystemStats()
        {
            double ramTotal = 16, ramAvail = 8;
            // Memory uses 2^30 bytes per GB; 16 and 8 remain if ComputerInfo throws. Example: 15.9
            // total and 6.4 available give 9.5 used and 59.7 percent.
            try { ramTotal = Math.Round(_compInfo.TotalPhysicalMemory / 1073741824.0, 2); ramAvail = Math.Round(_compInfo.AvailablePhysicalMemory / 1073741824.0, 2); } catch { }
            double ramUsed = Math.Max(0, Math.Round(ramTotal - ramAvail, 2));
            double ramPct = ramTotal > 0 ? Math.Round((ramUsed / ramTotal) * 100, 1) : 0;

            string osVer = System.Environment.OSVersion.VersionString;
            try { osVer = _compInfo.OSFullName; } catch { }

            double cpuPct = SampleCpuPercent();

            // Example: 93,784,000 ms since boot formats as 1d 02h 03m.
            TimeSpan uptimeSpan = TimeSpan.FromMilliseconds(GetTickCount64());
            string uptimeStr = string.Format("{0}d {1:D2}h {2:D2}m", uptimeSpan.Days, uptimeSpan.Hours, uptimeSpan.Minutes);

            // Status da Bateria e Volume
            // Where the runtime has no power status (Mono's WinForms throws), it reads as a desktop
            // on mains power, as Windows reports one without a battery.
            int battPct = 100;
            bool charging = true;
            try
            {
                PowerStatus pwr = SystemInformation.PowerStatus;
                // BatteryLifePercent is a fraction; any value outside 0 to 100 after scaling is
                // shown as 100.
                battPct = (int)Math.Round(pwr.BatteryLifePercent * 100);
                if (battPct > 100 || battPct < 0) battPct = 100;
                charging = pwr.PowerLineStatus == PowerLineStatus.Online;
            }
            catch { }

            int volPct = 50;
            bool isMuted = false;
            // The return value is ignored; on failure the outputs keep GetVolume's preset
            // defaults.
            AudioBridge.GetVolume(out volPct, out isMuted);

            var drives = new List<QuickPathDto>();
            // Drives that are not ready are skipped, and an error on one drive drops only that
            // drive. Example label: C:\ (Sistema).
            foreach (DriveInfo di in DriveInfo.GetDrives())
            {
                try
                {
                    if (!di.IsReady) continue;
                    double total = Math.Round(di.TotalSize / 1073741824.0, 1);
                    double free = Math.Round(di.AvailableFreeSpace / 1073741824.0, 1);
                    drives.Add(new QuickPathDto
                    {
                        Label = string.IsNullOrEmpty(di.VolumeLabel) ? di.Name : di.Name + " (" + di.VolumeLabel + ")",
                        Icon = "drive",
                        Path = di.RootDirectory.FullName,
                        SubInfo = free.ToString() + " GB livres de " + total.ToString() + " GB"
                    });
                }
                catch { }
            }

            // Within the throttle window this leaves the GPU fields as they were.
            SampleGpuStats();

            return new SystemStatsDto
            {
                HostName = _config.Data.DeviceNickname,
                OsVersion = osVer,
                CpuPercent = Math.Round(cpuPct, 1),
                RamUsedGb = ramUsed,
                RamTotalGb = ramTotal,
                RamPercent = ramPct,
                Uptime = uptimeStr,
                BatteryPercent = battPct,
                IsCharging = charging,
                VolumePercent = volPct,
                IsMuted = isMuted,
                GpuName = _gpuName,
                GpuTempC = _gpuTemp,
                GpuLoadPercent = _gpuLoad,
                VramUsedMb = _vramUsed,
                VramTotalMb = _vramTotal,
                Drives = drives
            };
        }

        private void SampleGpuStats()
        {
            // The timestamp is updated before the attempt, so a missing tool or a failed run is
            // not retried for 2.5 s either.
            if ((DateTime.UtcNow - _lastGpuSampleTime).TotalSeconds < 2.5) return;
            _lastGpuSampleTime = DateTime.UtcNow;
            try
            {
                string exe = @"C:\Windows\System32\nvidia-smi.exe";
                if (!File.Exists(exe)) return;
                ProcessStartInfo si = new ProcessStartInfo();
                si.FileName = exe;
                si.Arguments = "--query-gpu=name,temperature.gpu,utilization.gpu,memory.used,memory.total --format=csv,noheader,nounits";
                si.UseShellExecute = false;
                si.RedirectStandardOutput = true;
                si.CreateNoWindow = true;
                using (Process p = Process.Start(si))
                {
                    if (p == null) return;
                    // Only the first output line, that is the first GPU, is read. Example: name,
                    // 54, 12, 1024, 8192 gives 54 °C, 12 % load and 1024 of 8192 MiB.
                    string line = p.StandardOutput.ReadLine();
                    p.WaitForExit(1000);
                    if (!string.IsNullOrWhiteSpace(line))
                    {
                        string[] parts = line.Split(',');
                        if (parts.Length >= 5)
                        {
                            _gpuName = parts[0].Trim();
                            // A failed TryParse sets its field to 0, so a non-numeric column reads
                            // as 0.
                            int.TryParse(parts[1].Trim(), out _gpuTemp);
                            int.TryParse(parts[2].Trim(), out _gpuLoad);
                            int.TryParse(parts[3].Trim(), out _vramUsed);
                            int.TryParse(parts[4].Trim(), out _vramTotal);
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// The counter value is clamped to 0 to 100. The fallback divides the growth in summed
        /// process CPU time by the wall time times the core count. Example: 2000 ms of CPU over
        /// 1000 ms on 8 cores gives 25 %. Calls within 800 ms, and the first fallback call, which
        /// only records a baseline, return the cached value.
        /// </summary>
        private double SampleCpuPercent()
        {
            if (_cpuCounter != null)
            {
                try { return Math.Max(0f, Math.Min(100f, _cpuCounter.NextValue())); } catch { }
            }
            try
            {
                DateTime now = DateTime.UtcNow;
                double elapsedMs = (now - _lastCpuSampleTime).TotalMilliseconds;
                if (elapsedMs < 800) return _cachedCpu;

                TimeSpan totalProcTime = TimeSpan.Zero;
                Process[] procs = Process.GetProcesses();
                foreach (var p in procs)
                {
                    // Processes whose CPU time cannot be read are left out of the sum, and each
                    // Process object is disposed.
                    try { totalProcTime += p.TotalProcessorTime; } catch { }
                    finally { p.Dispose(); }
                }

                if (_lastTotalProcTime != TimeSpan.Zero)
                {
                    double cpuMs = (totalProcTime - _lastTotalProcTime).TotalMilliseconds;
                    double pct = (cpuMs / (elapsedMs * Environment.ProcessorCount)) * 100.0;
                    _cachedCpu = Math.Max(0, Math.Min(100.0, pct));
                }
                _lastTotalProcTime = totalProcTime;
                _lastCpuSampleTime = now;
            }
            catch { }
            return _cachedCpu;
        }

        /// <summary>
        /// Desktop, Documents and Pictures prefer OneDrive folders, under English or Portuguese
        /// names, over the shell folder. Entries whose folder does not exist are dropped, and ready
        /// drives are appended last.
        /// </summary>
        public List<QuickPathDto> GetQuickPaths()
        {
            var list = new List<QuickPathDto>();
            string profile = System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile);

            AddIfValid(list, "Área de Trabalho", "desktop", ResolveBestFolder(
                System.IO.Path.Combine(profile, "OneDrive", "Desktop"),
                System.IO.Path.Combine(profile, "OneDrive", "Área de Trabalho"),
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.DesktopDirectory)));

            AddIfValid(list, "Downloads", "download", System.IO.Path.Combine(profile, "Downloads"));
            AddIfValid(list, "Documentos", "folder", ResolveBestFolder(
                System.IO.Path.Combine(profile, "OneDrive", "Documentos"),
                System.IO.Path.Combine(profile, "OneDrive", "Documents"),
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal)));

            AddIfValid(list, "Imagens", "image", ResolveBestFolder(
                System.IO.Path.Combine(profile, "OneDrive", "Pictures"),
                System.IO.Path.Combine(profile, "OneDrive", "Imagens"),
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyPictures)));

            AddIfValid(list, "Vídeos", "video", System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyVideos));
            AddIfValid(list, "Pasta do Usuário", "home", profile);

            foreach (System.IO.DriveInfo di in System.IO.DriveInfo.GetDrives())
            {
                try
                {
                    if (!di.IsReady) continue;
                    double freeGb = Math.Round(di.AvailableFreeSpace / 1073741824.0, 1);
                    list.Add(new QuickPathDto
                    {
                        Label = "Disco " + di.Name.TrimEnd('\\'),
                        Icon = "drive",
                        Path = di.RootDirectory.FullName,
                        SubInfo = freeGb.ToString() + " GB livres"
                    });
                }
                catch { }
            }
            return list;
        }

        /// <summary>
        /// The first existing candidate wins; otherwise the last one comes back unchecked, and
        /// AddIfValid then drops it if it is missing.
        /// </summary>
        private static string ResolveBestFolder(params string[] paths)
        {
            foreach (string p in paths)
                if (!string.IsNullOrEmpty(p) && Directory.Exists(p))
                    return p;
            return paths.LastOrDefault();
        }

        private static void AddIfValid(List<QuickPathDto> list, string label, string icon, string path)
        {
            if (!string.IsNullOrEmpty(path) && Directory.Exists(path))
                list.Add(new QuickPathDto { Label = label, Icon = icon, Path = path, SubInfo = path });
        }

        /// <summary>
        /// A blank path means the user profile. A missing folder throws, and errors from
        /// enumerating the whole folder reach the caller, while an error on one entry skips it.
        /// Folders come before files, each group sorted by name, and System-attribute entries are
        /// hidden. parentPath is empty at a drive root.
        /// </summary>
        public List<FileEntryDto> ListDirectory(string dirPath, out string resolvedPath, out string parentPath)
        {
            if (string.IsNullOrWhiteSpace(dirPath))
                dirPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile);

            DirectoryInfo di = new DirectoryInfo(System.IO.Path.GetFullPath(dirPath));
            if (!di.Exists) throw new DirectoryNotFoundException("Pasta não encontrada: " + dirPath);

            resolvedPath = di.FullName;
            parentPath = di.Parent != null ? di.Parent.FullName : "";

            var list = new List<FileEntryDto>();
            foreach (var sub in di.GetDirectories().OrderBy(d => d.Name))
            {
                try
                {
                    if ((sub.Attributes & System.IO.FileAttributes.System) != 0) continue;
                    list.Add(new FileEntryDto
                    {
                        Name = sub.Name, FullPath = sub.FullName, IsDir = true, Size = 0,
                        Modified = sub.LastWriteTime.ToString("dd/MM/yyyy HH:mm"), Ext = ""
                    });
                }
                catch { }
            }

            foreach (var fi in di.GetFiles().OrderBy(f => f.Name))
            {
                try
                {
                    if ((fi.Attributes & System.IO.FileAttributes.System) != 0) continue;
                    list.Add(new FileEntryDto
                    {
                        Name = fi.Name, FullPath = fi.FullName, IsDir = false, Size = fi.Length,
                        Modified = fi.LastWriteTime.ToString("dd/MM/yyyy HH:mm"),
                        Ext = (fi.Extension ?? "").ToLowerInvariant()
                    });
                }
                catch { }
            }
            return list;
        }

        public string CreateTempZipForDirectory(string dirPath)
        {
            DirectoryInfo di = new DirectoryInfo(System.IO.Path.GetFullPath(dirPath));
            if (!di.Exists) throw new DirectoryNotFoundException("Pasta não encontrada.");
            // A drive root's name (C:\) is no file name: its invalid characters are dropped.
            string safeName = string.Concat(di.Name.Split(System.IO.Path.GetInvalidFileNameChars()));
            // Example: D:\Fotos becomes talnetix_Fotos_ plus six hex characters plus .zip in the
            // temp folder; nothing here deletes it afterwards.
            string tempZip = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "talnetix_" + safeName + "_" + Guid.NewGuid().ToString("N").Substring(0, 6) + ".zip");
            // Without the base directory, entries are stored relative to the zipped folder.
            ZipFile.CreateFromDirectory(di.FullName, tempZip, CompressionLevel.Fastest, false);
            return tempZip;
        }

        /// <summary>
        /// The filter is a case-insensitive substring of either the name or the title. The result
        /// puts windowed processes first, then sorts by memory in descending order, and keeps at
        /// most 120 entries.
        /// </summary>
        public List<ProcessDto> ListProcesses(string filter, bool windowsOnly)
        {
            var list = new List<ProcessDto>();
            string f = (filter ?? "").Trim().ToLowerInvariant();

            foreach (var p in Process.GetProcesses())
            {
                try
                {
                    string title = "";
                    try { title = p.MainWindowTitle ?? ""; } catch { }
                    bool hasWindow = !string.IsNullOrWhiteSpace(title);
                    if (windowsOnly && !hasWindow) continue;

                    string name = p.ProcessName ?? "";
                    if (f.Length > 0 && !name.ToLowerInvariant().Contains(f) && !title.ToLowerInvariant().Contains(f)) continue;

                    double memMb = 0;
                    try { memMb = Math.Round(p.WorkingSet64 / 1048576.0, 1); } catch { }

                    list.Add(new ProcessDto { Pid = p.Id, Name = name, Title = title, MemoryMb = memMb, HasWindow = hasWindow });
                }
                catch { }
                finally { p.Dispose(); }
            }
            return list.OrderByDescending(x => x.HasWindow).ThenByDescending(x => x.MemoryMb).Take(120).ToList();
        }

        /// <summary>
        /// Refuses the current process. Without a main window to close it kills at once; otherwise
        /// it waits 1.2 s before killing. Any exception, such as an unknown PID, returns false with
        /// no audit entry.
        /// </summary>
        public bool TerminateProcess(int pid)
        {
            if (pid == Process.GetCurrentProcess().Id) return false;
            try
            {
                using (var p = Process.GetProcessById(pid))
                {
                    if (!p.CloseMainWindow()) p.Kill(); else if (!p.WaitForExit(1200)) p.Kill();
                    _config.AddAudit("INFO", "Processo finalizado pelo celular: PID " + pid.ToString());
                    return true;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// The target goes to the shell, so a file, folder or executable all open with their
        /// associated handler; the audit entry is written only on success.
        /// </summary>
        public bool OpenLocalItem(string target)
        {
            try
            {
                Process.Start(new ProcessStartInfo { FileName = target, UseShellExecute = true });
                _config.AddAudit("INFO", "Item aberto no PC: " + target);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// The clipboard needs an STA thread, so the read runs on its own thread for at most 1 s;
        /// if time runs out, whatever result holds then is returned.
        /// </summary>
        public static string GetClipboardTextSafe()
        {
            string result = "";
            Thread t = new Thread(() =>
            {
                try { if (Clipboard.ContainsText()) result = Clipboard.GetText(); } catch { }
            });
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            t.Join(1000);
            return result ?? "";
        }

        /// <summary>
        /// ok stays false on an exception or when the 1 s wait runs out; null text is written as an
        /// empty string.
        /// </summary>
        public static bool SetClipboardTextSafe(string text)
        {
            bool ok = false;
            Thread t = new Thread(() =>
            {
                try { Clipboard.SetText(text ?? ""); ok = true; } catch { }
            });
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            t.Join(1000);
            return ok;
        }

        // 64-bit milliseconds since boot; the 32-bit Environment.TickCount wraps after 24.9 days.
        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        private static extern ulong GetTickCount64();

        /// <summary>
        /// Backslashes are doubled before quotes are escaped, so the backslash added before a quote
        /// is not doubled again. Example: a"b becomes a\"b.
        /// </summary>
        private static string EscapeJson(string s) { return (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\""); }

        public void Dispose()
        {
            // Clearing _running before Close makes the blocked Receive's SocketException fail the
            // when filter, so the outer catch ends the loop.
            _running = false;
            try { if (_udpServer != null) _udpServer.Close(); } catch { }
            try { if (_cpuCounter != null) _cpuCounter.Dispose(); } catch { }
        }
    }
}
