/*
 * Wraps a native audio library that Initialize loads from a given folder by full path, so that the
 * later imports by file name can bind to that module. Initialize must run before anything else:
 * until it succeeds, IsAvailable is false and every public method returns a neutral value without
 * calling native code. The same neutral value (0, false, empty string or preset defaults) comes
 * back when a native call throws. AcquireCapture and ReleaseCapture share a subscriber count and a
 * started flag under one lock, so that a single native capture serves every caller at once.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.IO;

namespace TorleZa
{
    public static class AudioBridge
    {
        /// <summary>
        /// Number of AcquireCapture calls not yet matched by ReleaseCapture; read and written only
        /// under _sync.
        /// </summary>
        private static int _activeSubscribers = 0;
        /// <summary>
        /// True only after the native start returned nonzero; cleared whenever the count reaches
        /// zero.
        /// </summary>
        private static bool _captureStarted = false;
        private static readonly object _sync = new object();

        /// <summary>
        /// Used only by Initialize, to load the native library from an explicit path.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr LoadLibraryW(string lpFileName);

        [DllImport("TalneTixAudio.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int MD_StartAudioCapture();

        [DllImport("TalneTixAudio.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void MD_StopAudioCapture();

        [DllImport("TalneTixAudio.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int MD_ReadAudioPacket(byte[] outBuffer, int maxBytes);

        [DllImport("TalneTixAudio.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int MD_GetMasterVolume(out int outVolumePercent, out int outMuted);

        [DllImport("TalneTixAudio.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int MD_SetMasterVolume(int volumePercent, int muteState);

        [DllImport("TalneTixAudio.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int MD_VerifyAuthoritySignature(byte[] payload, int payloadLen, byte[] signature, int sigLen);

        [DllImport("TalneTixAudio.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        private static extern int MD_ComputeFileSha256(string filePath, [Out] byte[] outHex65);

        /// <summary>
        /// Set only by Initialize: it stays false when the file is missing, the load returns a null
        /// handle, or anything throws.
        /// </summary>
        public static bool IsAvailable { get; private set; } = false;

        public static void Initialize(string baseDir)
        {
            try
            {
                string dllPath = Path.Combine(baseDir, "TalneTixAudio.dll");
                if (File.Exists(dllPath))
                {
                    IsAvailable = LoadLibraryW(dllPath) != IntPtr.Zero;
                }
            }
            catch
            {
                IsAvailable = false;
            }
        }

        /// <summary>
        /// The subscriber is counted even when the native start fails, so each call still needs its
        /// matching ReleaseCapture.
        /// </summary>
        public static void AcquireCapture()
        {
            if (!IsAvailable) return;
            lock (_sync)
            {
                _activeSubscribers++;
                // Started by the first subscriber; a start that failed is tried again by the next.
                if (!_captureStarted)
                {
                    try { _captureStarted = MD_StartAudioCapture() != 0; } catch { }
                }
            }
        }

        /// <summary>
        /// The count never goes below zero, and stop runs whenever it is zero, including a release
        /// with no acquire. Example: after two acquires, one release leaves 1 and capture keeps
        /// running; the second stops it.
        /// </summary>
        public static void ReleaseCapture()
        {
            if (!IsAvailable) return;
            lock (_sync)
            {
                if (_activeSubscribers > 0)
                    _activeSubscribers--;
                if (_activeSubscribers == 0)
                {
                    try { MD_StopAudioCapture(); } catch { }
                    _captureStarted = false;
                }
            }
        }

        /// <summary>
        /// The native result is returned as is; 0 stands both for no data and for a null buffer, a
        /// missing library or a throw.
        /// </summary>
        public static int ReadPacket(byte[] buffer)
        {
            if (!IsAvailable || buffer == null) return 0;
            try { return MD_ReadAudioPacket(buffer, buffer.Length); } catch { return 0; }
        }

        public static bool GetVolume(out int volumePercent, out bool muted)
        {
            // Presets apply even on failure, so callers that ignore the return value, such as
            // GetSystemStats, still get 50 and not muted.
            volumePercent = 50;
            muted = false;
            if (!IsAvailable) return false;
            try
            {
                int vol, mute;
                if (MD_GetMasterVolume(out vol, out mute) != 0)
                {
                    volumePercent = vol;
                    muted = mute != 0;
                    return true;
                }
            }
            catch { }
            return false;
        }

        public static bool SetVolume(int volumePercent, int muteState)
        {
            if (!IsAvailable) return false;
            try { return MD_SetMasterVolume(volumePercent, muteState) != 0; } catch { return false; }
        }

        /// <summary>
        /// Only a native result of exactly 1 counts as a valid signature; any other value, a null
        /// argument or a throw gives false.
        /// </summary>
        public static bool VerifyAuthoritySignatureNative(byte[] payloadUtf8, byte[] signatureBytes)
        {
            if (!IsAvailable || payloadUtf8 == null || signatureBytes == null) return false;
            try { return MD_VerifyAuthoritySignature(payloadUtf8, payloadUtf8.Length, signatureBytes, signatureBytes.Length) == 1; } catch { return false; }
        }

        public static string ComputeFileSha256Native(string filePath)
        {
            if (!IsAvailable || string.IsNullOrEmpty(filePath)) return "";
            try
            {
                // 65 bytes hold the 64 hex characters of a SHA-256 digest plus a terminator; only
                // the first 64 are decoded.
                var outHex = new byte[65];
                if (MD_ComputeFileSha256(filePath, outHex) == 1)
                {
                    return Encoding.ASCII.GetString(outHex, 0, 64);
                }
            }
            catch { }
            return "";
        }
    }
}
