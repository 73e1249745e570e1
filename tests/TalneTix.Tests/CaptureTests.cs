using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading;
using TorleZa;
using Xunit;

namespace TalneTix.Tests
{
    /// <summary>Screen capture through VideoStreamEngine and the ffmpeg stand-in (Xvfb).</summary>
    public class CaptureTests
    {
        static readonly FieldInfo FfmpegField = typeof(VideoStreamEngine).GetField("_ffmpegProc", BindingFlags.NonPublic | BindingFlags.Instance);

        static int FfmpegPid(VideoStreamEngine engine, int notPid)
        {
            int pid = 0;
            SpinWait.SpinUntil(() => { try { pid = ((Process)FfmpegField.GetValue(engine))?.Id ?? 0; } catch { pid = 0; } return pid != 0 && pid != notPid; }, 5000);
            return pid;
        }

        static bool Gone(int pid)
        {
            return SpinWait.SpinUntil(() => !File.Exists("/proc/" + pid + "/cmdline") || File.ReadAllText("/proc/" + pid + "/cmdline") == "", 3000);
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
                    Assert.Equal(Math.Max(320, monitor.Width / 2 / 2 * 2), bmp.Width);
                    Assert.Equal(Math.Max(240, monitor.Height / 2 / 2 * 2), bmp.Height);
                }

                // An ffmpeg that dies is started again and frames resume.
                int first = FfmpegPid(engine, 0);
                Process.GetProcessById(first).Kill();
                int second = FfmpegPid(engine, first);
                Assert.NotEqual(0, second);
                while (frames.TryTake(out _)) { }
                Assert.True(frames.TryTake(out frame, 5000));
                Assert.True(frame.CursorX >= 0 && frame.CursorX <= 1 && frame.CursorY >= 0 && frame.CursorY <= 1);

                engine.Stop();
                Assert.True(Gone(second));
            }
        }
    }
}
