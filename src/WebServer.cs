using System;
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography.X509Certificates;

namespace TorleZa
{
    public class WebServer : IDisposable
    {
        public readonly ConcurrentDictionary<string, ConnectedSession> Sessions = new ConcurrentDictionary<string, ConnectedSession>();
        public event Action OnSessionsChanged;
        public Func<string, string, bool> OnApprovalRequested;

        public WebServer(ConfigManager config, VideoStreamEngine streamer, UiInteractionService interaction, SystemServices sys) { }
        public void Start() { }
        public void StartPipeOnly() { }
        public void ProcessTransportStream(Stream stream, string remoteIp, X509Certificate2 certificate) { OnSessionsChanged?.Invoke(); }
        public void DisconnectSession(string id) { }
        public void DisconnectAllSessions() { }
        public void Dispose() { }
    }
}
