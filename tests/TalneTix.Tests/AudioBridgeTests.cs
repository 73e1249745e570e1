/*
 * Exercises the native audio plugin through AudioBridge once TestEnv.EnsurePlugin has placed it.
 * One test sets and reads back volume and mute, then reads captured PCM for half a second and
 * checks the byte count against real time. The other test compares the plugin's SHA-256 of the
 * executable with a managed hash, and checks that a signature over an altered payload is rejected.
 * Capture reads sit between AcquireCapture and ReleaseCapture. The volume is reset to 50 unmuted
 * in a finally block.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using TorleZa;
using Xunit;

namespace TalneTix.Tests
{
    /// <summary>The native plugin (stand-in beside TalneTix.exe) through AudioBridge.</summary>
    public class AudioBridgeTests
    {
        [Fact]
        public void PluginLoadsFollowsVolumeAndCapturesPacedPcm()
        {
            TestEnv.EnsurePlugin();
            Assert.True(AudioBridge.IsAvailable);
            try
            {
                // The second argument comes back as the mute flag: passing 1 reads back as muted
                // true.
                Assert.True(AudioBridge.SetVolume(30, 1));
                Assert.True(AudioBridge.GetVolume(out int vol, out bool muted));
                Assert.Equal(30, vol);
                Assert.True(muted);
            }
            finally { AudioBridge.SetVolume(50, 0); }

            byte[] buf = new byte[16384];
            long total = 0;
            Stopwatch sw = Stopwatch.StartNew();
            AudioBridge.AcquireCapture();
            try
            {
                // The range check afterwards works out as follows. The lower bound is 192000*3/10
                // = 57600 bytes, i.e. 0.3 s of audio collected during the 0.5 s loop. The upper
                // bound is elapsed seconds times 192000, plus 4 bytes (one frame) of slack.
                while (sw.ElapsedMilliseconds < 500)
                {
                    int n = AudioBridge.ReadPacket(buf);
                    // Each packet must hold whole frames of 2 channels × 2 bytes, so a length such
                    // as 6 fails.
                    Assert.Equal(0, n % 4);
                    total += n;
                    Thread.Sleep(20);
                }
            }
            finally { AudioBridge.ReleaseCapture(); }
            // 48 kHz, stereo, 16-bit: 192000 bytes per second, never ahead of real time.
            Assert.InRange(total, 192000 * 3 / 10, (long)(192000 * sw.Elapsed.TotalSeconds) + 4);
            // After ReleaseCapture nothing is left to read, so a read returns 0 bytes.
            Assert.Equal(0, AudioBridge.ReadPacket(buf));
        }

        [Fact]
        public void NativeFileHashAndAuthoritySignatureCheck()
        {
            TestEnv.EnsurePlugin();
            string expected;
            using (SHA256 sha = SHA256.Create())
                expected = string.Concat(sha.ComputeHash(File.ReadAllBytes(TestEnv.ExePath)).Select(b => b.ToString("x2")));
            Assert.Equal(expected, AudioBridge.ComputeFileSha256Native(TestEnv.ExePath));
            // A file that does not exist yields an empty string rather than an exception.
            Assert.Equal("", AudioBridge.ComputeFileSha256Native(Path.Combine(TestEnv.TempDir(), "ausente.exe")));

            // The self-test's tampered lease (SelfTestRunner step 11): ACTIVE_FREE changed to ACTIVE_PRO.
            byte[] payload = Encoding.UTF8.GetBytes("v1|ACTIVE_PRO|1|freemium|selftest@vendor.example||testnonce123|2.4.0|2.4.1|0000000000000000000000000000000000000000000000000000000000000000|1|4102444800");
            byte[] sig = System.Convert.FromBase64String("YA+6JVx5shFbuhyIqNKSV0uXTjs5dKw0g76+l6ad5h0R11aVR7u3XTv1H+yKCy5kJtZIlsUt1QyZa4bi7MSnBmvNOMVimrAvCFdCp4dexA1Y2vnkjSVP+E9cTEFfYR/Ryf49FwlgmS+jLtf1W66tfm6XLEmDnwxmHyew6ERvjbUirhwaqmaAdpZeV8lanoRJADx7jHBMGiF7ToCzLbChx+n67axcdbFzSC//uvkZTYX+qTEv+Lg32SnrRNh4+9mvnIJVQMHU9OVycFFDhSz/JfRj0Dcjad0dfmip4IVCHmSKY88Ma68hqEGAxAroBzS6tnmhDqiqZ6oIrUOuyuAyMs==");
            // The signature is checked against the bytes as given, so the changed field makes
            // verification return false.
            Assert.False(AudioBridge.VerifyAuthoritySignatureNative(payload, sig));
        }
    }
}
