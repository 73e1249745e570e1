/*
 * Drives VideoStreamEngine against the display and the ffmpeg it finds, collecting frames from
 * OnFrameReady into thread-safe queues. The tests check frame size at scale 50, a restart after
 * ffmpeg is killed, and that Stop ends the process. They also check that only the newer worker
 * delivers frames after a restart while an old handler is blocked, and that a burst of stderr
 * output does not stall capture. FfmpegPid reads the private _ffmpegProc field by reflection to
 * learn which process is current.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using TorleZa;
using Xunit;

namespace TalneTix.Tests
{
    /// <summary>Screen capture through VideoStreamEngine and the ffmpeg stand-in (Xvfb).</summary>
    public class CaptureTests
    {
        /// <summary>
        /// If the field is renamed, GetField returns null; the resulting exception is caught in
        /// FfmpegPid, which then yields 0.
        /// </summary>
        static readonly FieldInfo FfmpegField = typeof(VideoStreamEngine).GetField("_ffmpegProc", BindingFlags.NonPublic | BindingFlags.Instance);

        static int FfmpegPid(VideoStreamEngine engine, int notPid)
        {
            int pid = 0;
            // Spins for up to 5 s until the field holds a process whose Id is non-zero and differs
            // from notPid. Reading Id can throw once the process has exited, which counts as 0.
            // Returns 0 on timeout.
            SpinWait.SpinUntil(() => { try { pid = ((Process)FfmpegField.GetValue(engine))?.Id ?? 0; } catch { pid = 0; } return pid != 0 && pid != notPid; }, 5000);
            return pid;
        }

        [Fact]
        public void StreamsScreenJpegsAtScaleRestartsAndStopEndsFfmpeg()
        {
            MonitorItem monitor = VideoStreamEngine.GetMonitors()[0];
            Assert.True(monitor.IsPrimary && monitor.Width > 0 && monitor.Height > 0);
            var frames = new BlockingCollection<VideoFramePacket>();
            using (VideoStreamEngine engine = new VideoStreamEngine())
            {
                engine.OnFrameReady += f => frames.Add(f);
                // ddagrab (first try) exits without frames, so the frames come from the gdigrab run.
                engine.ConfigureAndStart(0, 10, 50, 70);
                Assert.True(frames.TryTake(out VideoFramePacket frame, 10000));
                using (Bitmap bmp = new Bitmap(new MemoryStream(frame.JpegBytes)))
                {
                    // The expected size is half the monitor, rounded down to even, with a floor of
                    // 320×240. For example, width 1366 gives 1366/2 = 683, and 683/2*2 = 682.
                    Assert.Equal(Math.Max(320, monitor.Width / 2 / 2 * 2), bmp.Width);
                    Assert.Equal(Math.Max(240, monitor.Height / 2 / 2 * 2), bmp.Height);
                }

                // An ffmpeg that dies is started again and frames resume.
                int first = FfmpegPid(engine, 0);
                // Killing the process makes the engine start a new ffmpeg, which FfmpegPid then
                // waits for under a different pid.
                Process.GetProcessById(first).Kill();
                int second = FfmpegPid(engine, first);
                Assert.NotEqual(0, second);
                // Drops the frames queued before the kill, so the next take shows that capture
                // resumed.
                while (frames.TryTake(out _)) { }
                Assert.True(frames.TryTake(out frame, 5000));
                // Cursor coordinates are expected as fractions from 0 to 1 of the frame.
                Assert.True(frame.CursorX >= 0 && frame.CursorX <= 1 && frame.CursorY >= 0 && frame.CursorY <= 1);

                engine.Stop();
                // Stop must end the restarted process, not only the first one.
                Assert.True(TestEnv.ProcessGone(second));
            }
        }

        [Fact]
        public void RestartWhileAFrameHandlerIsBusyLeavesOnlyTheNewWorker()
        {
            // release keeps the first frame handler blocked until after the engine has been
            // restarted.
            var release = new ManualResetEventSlim(false);
            int busy = 0;
            var senders = new ConcurrentQueue<int>();
            using (VideoStreamEngine engine = new VideoStreamEngine())
            {
                engine.OnFrameReady += f =>
                {
                    // The first frame's handler holds its worker, as a synchronous UI marshal does.
                    if (Interlocked.CompareExchange(ref busy, Thread.CurrentThread.ManagedThreadId, 0) == 0) release.Wait();
                    senders.Enqueue(Thread.CurrentThread.ManagedThreadId);
                };
                engine.ConfigureAndStart(0, 10, 50, 70);
                Assert.True(SpinWait.SpinUntil(() => busy != 0, 10000));
                // Stop and restart happen while that handler is still blocked, so the old worker
                // is alive when the new one starts.
                engine.Stop();
                engine.ConfigureAndStart(0, 10, 60, 70);
                release.Set();
                Thread.Sleep(1500);
                // Discards frames from the changeover, then collects 2.5 s of fresh ones.
                while (senders.TryDequeue(out _)) { }
                Thread.Sleep(2500);
                Assert.NotEmpty(senders);
                // None of the fresh frames may come from the blocked worker, and all of them must
                // come from one thread.
                Assert.DoesNotContain(busy, senders);
                Assert.Single(senders.Distinct());
            }
        }

        [Fact]
        public void FramesKeepComingWhileFfmpegWritesErrors()
        {
            // An ffmpeg that writes more error lines than a pipe holds before capturing.
            string standin = VideoStreamEngine.FindFfmpegExecutable(), dir = TestEnv.TempDir(), noisy = Path.Combine(dir, "ffmpeg.exe");
            // The wrapper writes 300000 bytes to stderr, then execs the ffmpeg found first with
            // the same arguments. The capture only starts if those error lines are read off the
            // pipe.
            File.WriteAllText(noisy, "#!/bin/sh\nyes 'erro de captura' | head -c 300000 >&2\nexec '" + standin + "' \"$@\"\n");
            Process.Start("chmod", "+x " + noisy).WaitForExit();
            string path = Environment.GetEnvironmentVariable("PATH");
            // The wrapper's directory goes ahead of the old PATH so it is found first; the finally
            // block restores PATH.
            Environment.SetEnvironmentVariable("PATH", ";" + dir + ";" + path);
            var frames = new BlockingCollection<VideoFramePacket>();
            try
            {
                using (VideoStreamEngine engine = new VideoStreamEngine())
                {
                    engine.OnFrameReady += f => frames.Add(f);
                    engine.ConfigureAndStart(0, 10, 50, 70);
                    // One frame within 10 s shows capture got past the error output.
                    Assert.True(frames.TryTake(out _, 10000));
                }
            }
            finally { Environment.SetEnvironmentVariable("PATH", path); }
        }
    }
}
