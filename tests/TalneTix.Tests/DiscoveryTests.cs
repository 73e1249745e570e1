/*
 * Tests the UDP discovery responder, started on a free port and queried over loopback by a sender
 * that keeps retrying. Only the exact discover text gets a JSON reply describing the host. Any
 * other datagram goes unanswered, which Ask reports as null once its timeout runs out.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using TorleZa;
using Xunit;

namespace TalneTix.Tests
{
    public class DiscoveryTests
    {
        /// <summary>
        /// Port 0 lets the OS pick a free port; the socket is released on dispose, so the port is
        /// free but not held when the caller binds it.
        /// </summary>
        public static int FreeUdpPort()
        {
            using (UdpClient u = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
                return ((IPEndPoint)u.Client.LocalEndPoint).Port;
        }

        /// <summary>Sends msg until an answer comes (the responder binds late); null on timeout.</summary>
        public static string Ask(int port, string msg, int timeoutMs = 5000)
        {
            using (UdpClient u = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                // The 250 ms timeout makes Receive throw SocketException, which is caught below,
                // so the datagram is resent about four times a second: roughly 20 tries with the
                // default 5000 ms.
                u.Client.ReceiveTimeout = 250;
                byte[] b = Encoding.UTF8.GetBytes(msg);
                Stopwatch sw = Stopwatch.StartNew();
                do
                {
                    u.Send(b, b.Length, new IPEndPoint(IPAddress.Loopback, port));
                    try { IPEndPoint from = null; return Encoding.UTF8.GetString(u.Receive(ref from)); }
                    catch (SocketException) { }
                } while (sw.ElapsedMilliseconds < timeoutMs);
                return null;
            }
        }

        [Fact]
        public void DiscoveryAnswersWithTheHostJsonAndIgnoresOtherDatagrams()
        {
            ConfigManager config = TestEnv.NewConfig(TestEnv.FreePort());
            config.Data.DiscoveryPort = FreeUdpPort();
            // The quotes and backslash check that the name survives JSON escaping and reads back
            // unchanged.
            config.Data.DeviceNickname = "PC \"Sala\" \\ 2";
            using (SystemServices sys = new SystemServices(config))
            {
                sys.StartDiscoveryResponder();
                var host = TestEnv.Json.Deserialize<Dictionary<string, object>>(Ask(config.Data.DiscoveryPort, "TALNETIX_DISCOVER"));
                Assert.Equal("TALNETIX_HOST", host["type"]);
                Assert.Equal(config.Data.DeskId, host["deskId"]);
                Assert.Equal(config.Data.DeviceNickname, host["name"]);
                Assert.Equal(config.Data.Port, host["port"]);
                // 500 ms allows about two tries; null means nothing came back at all.
                Assert.Null(Ask(config.Data.DiscoveryPort, "HELLO", 500));
            }
        }
    }
}
