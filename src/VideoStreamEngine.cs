using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace TorleZa
{
    // ================================================================
    // VideoStreamEngine
    //
    //   FFmpeg roda em modo de captura contínua, gerando JPEG via
    //   image2pipe no stdout, com parser de marcadores FFD8..FFD9.
    //
    //   Tenta ddagrab (Desktop Duplication API) primeiro e cai para
    //   gdigrab automaticamente se ddagrab não produzir frames.
    //
    //   • Captura numa thread dedicada
    //   • Hash do último frame (evita reenviar duplicatas)
    //   • Reinício automático do FFmpeg quando o processo termina
    // ================================================================

    public class VideoStreamEngine : IDisposable
    {
        /// <summary>
        /// Guards only _latestFrame, which the capture worker writes and GetLatestFrame reads from
        /// any thread.
        /// </summary>
        private readonly object _frameLock = new object();
        private Process _ffmpegProc;
        private volatile Thread _readerThread;
        private volatile bool _running;

        /// <summary>
        /// True only on the worker of the latest start. An older worker that Stop could not join in
        /// time (its frame handler was still busy) leaves at its next check, even after a restart.
        /// </summary>
        private bool IsCurrentWorker => _running && _readerThread == Thread.CurrentThread;

        private VideoFramePacket _latestFrame;
        /// <summary>
        /// Bumped once per published frame. StreamWorker compares it before and after a ddagrab run
        /// to tell whether that run produced anything.
        /// </summary>
        private long _seq;
        private DateTime _lastSentAt = DateTime.MinValue;

        // Hash simples pra evitar enviar frames idênticos
        private ulong _lastFrameHash;

        // ddagrab fallback
        private bool _ddaAvailable = true;

        /// <summary>
        /// -1 means the whole virtual screen, matching the "all monitors" entry from GetMonitors.
        /// With -1, ddagrab is never tried.
        /// </summary>
        public int ActiveMonitorIndex { get; private set; }
        public int TargetFps { get; private set; } = 30;
        public int ScalePercent { get; private set; } = 75;
        public int Quality { get; private set; } = 70;  // 0-100 (mapeia pra -q:v inverso)

        /// <summary>
        /// Raised on the capture worker thread. Handlers that touch controls must marshal to the UI
        /// thread themselves.
        /// </summary>
        public event Action<VideoFramePacket> OnFrameReady;

        // ------------------------------------------------------------
        // API pública
        // ------------------------------------------------------------

        public static List<MonitorItem> GetMonitors()
        {
            var list = new List<MonitorItem>();
            Screen[] screens = Screen.AllScreens;
            for (int i = 0; i < screens.Length; i++)
            {
                Rectangle b = screens[i].Bounds;
                list.Add(new MonitorItem
                {
                    Index = i,
                    Name = (screens[i].Primary ? "Monitor Principal " : "Monitor ") + (i + 1) + " (" + b.Width + "x" + b.Height + ")",
                    X = b.X, Y = b.Y, Width = b.Width, Height = b.Height,
                    IsPrimary = screens[i].Primary
                });
            }
            // The combined entry is only added with two or more screens, where it would differ
            // from a single monitor.
            if (screens.Length > 1)
            {
                Rectangle vs = SystemInformation.VirtualScreen;
                list.Add(new MonitorItem
                {
                    Index = -1,
                    Name = "Todos os Monitores (" + vs.Width + "x" + vs.Height + ")",
                    X = vs.X, Y = vs.Y, Width = vs.Width, Height = vs.Height,
                    IsPrimary = false
                });
            }
            return list;
        }

        /// <summary>
        /// -1, or no screens at all, gives the virtual screen. Any other out-of-range index, such
        /// as one left over after a monitor is unplugged, falls back to the primary screen.
        /// </summary>
        public static Rectangle GetTargetBounds(int monitorIndex)
        {
            Screen[] screens = Screen.AllScreens;
            if (monitorIndex == -1 || screens.Length == 0) return SystemInformation.VirtualScreen;
            if (monitorIndex >= 0 && monitorIndex < screens.Length) return screens[monitorIndex].Bounds;
            return Screen.PrimaryScreen.Bounds;
        }

        public void ConfigureAndStart(int monitorIndex, int fps, int scalePercent, int quality)
        {
            // Clamps fps to 5..60, scale to 30..100% and quality to 20..95 before comparing, so
            // out-of-range requests that clamp to the current settings do not restart capture.
            fps = Math.Max(5, Math.Min(60, fps));
            scalePercent = Math.Max(30, Math.Min(100, scalePercent));
            quality = Math.Max(20, Math.Min(95, quality));

            // Mesma configuração? Não reinicia (evita frame drop)
            if (_running
                && ActiveMonitorIndex == monitorIndex
                && TargetFps == fps
                && ScalePercent == scalePercent
                && Quality == quality)
            {
                return;
            }

            Stop();

            ActiveMonitorIndex = monitorIndex;
            TargetFps = fps;
            ScalePercent = scalePercent;
            Quality = quality;

            // Reset so the first frame under the new settings is never dropped as a duplicate.
            _lastFrameHash = 0;
            _running = true;
            _readerThread = new Thread(StreamWorker) { IsBackground = true, Name = "TalneTixVideoWorker" };
            _readerThread.Start();
        }

        public void Stop()
        {
            // Cleared before killing FFmpeg, so the worker leaves its loops instead of starting
            // FFmpeg again.
            _running = false;
            KillProcessSafe();
            if (_readerThread != null && _readerThread.IsAlive)
            {
                // Bounded wait. The worker is a background thread, so one that has not finished in
                // time does not keep the process alive.
                _readerThread.Join(400);
            }
            _readerThread = null;
        }

        public VideoFramePacket GetLatestFrame()
        {
            lock (_frameLock)
            {
                return _latestFrame;
            }
        }

        // ------------------------------------------------------------
        // Worker thread: captura contínua via pipe
        // ------------------------------------------------------------

        private void StreamWorker()
        {
            while (IsCurrentWorker)
            {
                // Bounds are read again on every restart, so monitor layout changes take effect
                // the next time FFmpeg starts.
                Rectangle bounds = GetTargetBounds(ActiveMonitorIndex);
                // Scaled, then rounded down to an even size, with a floor of 320x240. For example,
                // 1365 at 75% gives 1023, rounded to 1022.
                int outW = Math.Max(320, bounds.Width * ScalePercent / 100 / 2 * 2);
                int outH = Math.Max(240, bounds.Height * ScalePercent / 100 / 2 * 2);
                // Lower -q:v means better JPEG. Quality 70 gives 22 - 13 = 9, and 95 gives 4.
                // Because Quality is clamped to 20..95, the result stays within 4..19.
                int qMpeg = Math.Max(3, Math.Min(20, 22 - (Quality * 19 / 100))); // 0..100 -> qv 22..3

                string ffmpegExe = FindFfmpegExecutable();
                if (ffmpegExe == null)
                {
                    // Without FFmpeg the worker polls every 500 ms for as long as it runs.
                    Thread.Sleep(500);
                    continue;
                }

                // 1ª tentativa: ddagrab (Desktop Duplication API)
                if (_ddaAvailable && ActiveMonitorIndex >= 0)
                {
                    // ddagrab frames are in GPU memory. hwdownload and format=bgra bring them to
                    // system memory before scaling.
                    string ddaArgs =
                        $"-hide_banner -loglevel error " +
                        $"-f lavfi -i \"ddagrab=output_idx={ActiveMonitorIndex}:framerate={TargetFps}:draw_mouse=1," +
                        $"hwdownload,format=bgra,scale={outW}:{outH}:flags=fast_bilinear\" " +
                        $"-pix_fmt yuvj420p -c:v mjpeg -q:v {qMpeg} -f image2pipe -";

                    // Once a run ends without a single new frame, ddagrab is skipped from then on.
                    // Nothing here sets _ddaAvailable back to true.
                    long before = Interlocked.Read(ref _seq);
                    RunFfmpegPipe(ffmpegExe, ddaArgs, outW, outH, bounds);
                    // A run cut short by Stop must not count as a ddagrab failure.
                    if (!IsCurrentWorker) break;
                    long after = Interlocked.Read(ref _seq);
                    // Se ddagrab terminou sem produzir 1 frame, marca pra pular no próximo
                    if (after == before) _ddaAvailable = false;
                }

                if (!IsCurrentWorker) break;

                // 2ª tentativa: gdigrab (fallback universal)
                string gdiArgs =
                    $"-hide_banner -loglevel error " +
                    $"-f gdigrab -framerate {TargetFps} -draw_mouse 1 " +
                    $"-offset_x {bounds.X} -offset_y {bounds.Y} -video_size {bounds.Width}x{bounds.Height} " +
                    $"-i desktop " +
                    $"-vf \"scale={outW}:{outH}:flags=fast_bilinear\" " +
                    $"-c:v mjpeg -q:v {qMpeg} -f image2pipe -";

                // gdigrab crops the desktop using the bounds offsets, so it also covers the
                // virtual-screen case. Only an exception returns false; a normal exit restarts
                // FFmpeg at once.
                bool ok = RunFfmpegPipe(ffmpegExe, gdiArgs, outW, outH, bounds);
                if (!IsCurrentWorker) break;
                // Pause after a failed start so a broken setup does not respawn FFmpeg in a tight
                // loop.
                if (!ok) Thread.Sleep(250);
            }
        }

        /// <summary>
        /// Executa FFmpeg e lê seu stdout em busca de imagens JPEG completas
        /// (delimitadas por FFD8...FFD9). Retorna true se captura rodou normalmente.
        /// </summary>
        private bool RunFfmpegPipe(string ffmpegExe, string args, int outW, int outH, Rectangle bounds)
        {
            Process proc = null;
            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = ffmpegExe,
                    Arguments = args,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                };

                // Stored in the field so Stop can kill the process from another thread, which also
                // ends the blocking Read below. The worker itself only ever kills its own process.
                proc = Process.Start(psi);
                _ffmpegProc = proc;
                if (proc == null) return false;
                // stderr is drained (and dropped), so FFmpeg never blocks on a full error pipe.
                proc.BeginErrorReadLine();

                var stream = proc.StandardOutput.BaseStream;
                var buf = new byte[64 * 1024];
                var accum = new MemoryStream(256 * 1024);

                while (IsCurrentWorker && !proc.HasExited)
                {
                    // Blocks until FFmpeg writes. A return of 0 means its stdout has closed.
                    int read = stream.Read(buf, 0, buf.Length);
                    if (read <= 0) break;

                    accum.Write(buf, 0, read);
                    ExtractJpegFrames(accum, outW, outH, bounds);
                }

                // Returns true even when FFmpeg exited on its own. The caller simply restarts it.
                KillProcessSafe(proc);
                return true;
            }
            catch
            {
                KillProcessSafe(proc);
                return false;
            }
        }

        /// <summary>
        /// Extrai todas as imagens JPEG completas do buffer acumulado e as publica.
        /// Buffer mantém só os bytes pendentes após a última imagem completa.
        /// </summary>
        private void ExtractJpegFrames(MemoryStream accum, int outW, int outH, Rectangle bounds)
        {
            // GetBuffer exposes the backing array without copying. Only the first dataLen bytes
            // are meaningful.
            byte[] data = accum.GetBuffer();
            int dataLen = (int)accum.Length;

            int pos = 0;
            while (true)
            {
                // encontra próximo FFD8
                int start = FindMarker(data, pos, dataLen, 0xFF, 0xD8);
                if (start < 0)
                {
                    // Sem FFD8 no restante do buffer
                    break;
                }

                // encontra FFD9 que vem depois do FFD8 (fim da imagem)
                int end = FindMarker(data, start + 2, dataLen, 0xFF, 0xD9);
                // An incomplete image stays in the buffer from its FFD8 onward until more bytes
                // arrive.
                if (end < 0)
                {
                    // JPEG ainda incompleto; pendente até próximo write
                    pos = start;
                    break;
                }

                // The length includes the two bytes of the FFD9 marker.
                int jpegLen = (end + 2) - start;

                // Check rápido de duplicata via hash leve de amostras do JPEG
                ulong hash = FastSampleHash(data, start, jpegLen);
                DateTime now = DateTime.UtcNow;
                // A repeated frame is skipped only within 1.2 s of the last sent one, so a static
                // screen still sends a frame about every 1.2 s.
                if (hash == _lastFrameHash && (now - _lastSentAt).TotalMilliseconds <= 1200)
                {
                    // mesmo frame nos últimos 1.2s - skip
                    pos = end + 2;
                    continue;
                }
                _lastFrameHash = hash;
                _lastSentAt = now;

                // Copied out because the accumulation buffer is compacted and reused after this
                // pass.
                var bytes = new byte[jpegLen];
                Buffer.BlockCopy(data, start, bytes, 0, jpegLen);

                // The cursor position is read at extraction time, normalised to the target bounds
                // and clamped to 0..1. For example, bounds X=1920 with width 1920 and the cursor
                // at X=2880 gives 0.5.
                Point cursor = Cursor.Position;
                float gx = bounds.Width > 0 ? ((float)(cursor.X - bounds.X) / bounds.Width) : 0.5f;
                float gy = bounds.Height > 0 ? ((float)(cursor.Y - bounds.Y) / bounds.Height) : 0.5f;

                var frame = new VideoFramePacket
                {
                    Sequence = Interlocked.Increment(ref _seq),
                    FullWidth = outW,
                    FullHeight = outH,
                    JpegBytes = bytes,
                    CursorX = Math.Max(0f, Math.Min(1f, gx)),
                    CursorY = Math.Max(0f, Math.Min(1f, gy))
                };

                // Stored under the lock, but the event is raised outside it, so slow handlers
                // cannot block GetLatestFrame.
                lock (_frameLock) _latestFrame = frame;
                var ev = OnFrameReady;
                if (ev != null) ev(frame);

                pos = end + 2;
            }

            // Descarta bytes já consumidos, mantendo sobras (parte de um JPEG em progresso)
            if (pos > 0)
            {
                // Shifts the unconsumed tail to the front of the buffer.
                int remaining = dataLen - pos;
                if (remaining > 0)
                {
                    Buffer.BlockCopy(data, pos, data, 0, remaining);
                }
                accum.SetLength(remaining);
            }
            else if (dataLen > 4 * 1024 * 1024)
            {
                // Se por algum motivo o buffer inflar (nunca fechar markers por 4MB),
                // zera pra não estourar memória
                accum.SetLength(0);
            }
        }

        /// <summary>
        /// Hash rápido de amostra: pega bytes em intervalos pra detectar mudanças
        /// sem precisar comparar o JPEG inteiro.
        /// </summary>
        private static ulong FastSampleHash(byte[] buf, int offset, int length)
        {
            // FNV-1a constants seeded with the length, sampling about 512 bytes. For example,
            // 100000 bytes gives step 195. A change only in unsampled bytes, with the same length,
            // counts as a duplicate.
            ulong h = 14695981039346656037UL ^ (ulong)length;
            int step = Math.Max(1, length / 512);
            int end = offset + length;
            for (int i = offset; i < end; i += step)
            {
                h = (h ^ buf[i]) * 1099511628211UL;
            }
            return h;
        }

        /// <summary>
        /// Returns the first i in [start, end-2] where buf[i]==b0 and buf[i+1]==b1, or -1. The end
        /// index is exclusive.
        /// </summary>
        private static int FindMarker(byte[] buf, int start, int end, byte b0, byte b1)
        {
            int last = end - 1;
            for (int i = start; i < last; i++)
            {
                if (buf[i] == b0 && buf[i + 1] == b1) return i;
            }
            return -1;
        }

        // ------------------------------------------------------------
        // Helpers
        // ------------------------------------------------------------

        public static string FindFfmpegExecutable()
        {
            // A bare name is probed in each PATH entry, and a rooted path is checked directly. The
            // first hit wins, and null means nothing was found.
            string[] candidates =
            {
                "ffmpeg.exe",
                @"C:\Users\wellalin\AppData\Local\Microsoft\WinGet\Packages\Gyan.FFmpeg_Microsoft.Winget.Source_8wekyb3d8bbwe\ffmpeg-9.1-full_build\bin\ffmpeg.exe"
            };
            foreach (string c in candidates)
            {
                try
                {
                    if (Path.IsPathRooted(c))
                    {
                        if (File.Exists(c)) return c;
                        continue;
                    }
                    string path = Environment.GetEnvironmentVariable("PATH") ?? "";
                    foreach (string part in path.Split(';'))
                    {
                        if (string.IsNullOrWhiteSpace(part)) continue;
                        string probe = Path.Combine(part.Trim(), c);
                        if (File.Exists(probe)) return probe;
                    }
                }
                catch { }
            }
            return null;
        }

        private void KillProcessSafe(Process own = null)
        {
            // Stop takes whatever process the field holds. A worker passes its own process and
            // clears the field only while it still holds that one, so it never kills a newer
            // worker's; a process that both kill is killed and disposed twice, harmlessly.
            if (own != null) Interlocked.CompareExchange(ref _ffmpegProc, null, own);
            var p = own ?? Interlocked.Exchange(ref _ffmpegProc, null);
            if (p == null) return;
            try { if (!p.HasExited) p.Kill(); } catch { }
            try { p.Dispose(); } catch { }
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
