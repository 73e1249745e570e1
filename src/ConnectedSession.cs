/*
 * Holds the state of one connected session: public properties for the peer's identity, connect
 * time and link figures, plus internal members for the stream and client, a per-session lock
 * object, a volatile liveness flag, sequence counters and a frame-count window.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Sockets;

namespace TorleZa
{
    public class ConnectedSession
    {
        public string SessionId { get; set; }
        public string DeviceName { get; set; }
        public string RemoteIp { get; set; }
        public DateTime ConnectedAt { get; set; }
        public int PingMs { get; set; }
        public double FpsSent { get; set; }
        public bool AudioEnabled { get; set; }
        
        internal Stream NetStream;
        internal TcpClient Client;
        internal readonly object WriteLock = new object();
        internal volatile bool Alive = true;
        internal long LastSentSeq = 0;
        internal long LastAckSeq = 0;
        internal long FramesInWindow = 0;
        internal DateTime WindowStart = DateTime.UtcNow;
    }
}
