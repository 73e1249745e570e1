/*
 * Drives the session pill form against an in-process TestHost that holds one real WebSocket
 * session. The form is loaded by reflection from the dashboard's assembly. The pill gets two
 * delegates: one only sets a local flag, the other is the server's DisconnectAllSessions. So each
 * button press is checked through either the host's session list or that flag.
 */
using System;
using System.Linq;
using System.Net.WebSockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using TorleZa;
using Xunit;

namespace TalneTix.Tests
{
    public class DashboardTests
    {
        /// <summary>
        /// The session pill (the WPF dashboard's only WinForms part), joined to a host as the
        /// dashboard joins it: its count label and its "Encerrar" button ending every session.
        /// </summary>
        [Fact]
        public async Task SessionPillCountsAndDisconnectsAllSessions()
        {
            using (var host = new TestHost())
            using (var ws = new ClientWebSocket())
            {
                await ws.ConnectAsync(new Uri("ws://127.0.0.1:" + host.Config.Data.Port + "/ws?ticket=" + host.Ticket()), CancellationToken.None);
                // The host lists the session before its hello.
                await ws.ReceiveAsync(new ArraySegment<byte>(new byte[1 << 16]), CancellationToken.None);
                Assert.Single(host.Server.Sessions);

                bool opened = false;
                // The type is found by its full name in the assembly that holds DashboardForm.
                // NonPublic is in the binding flags so that a non-public constructor also matches,
                // and the arguments go in order: the open action, then the disconnect-all action.
                Type t = typeof(DashboardForm).Assembly.GetType("TorleZa.SessionPillForm");
                Action open = () => opened = true, disconnectAll = host.Server.DisconnectAllSessions;
                using (Form pill = (Form)Activator.CreateInstance(t, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                    null, new object[] { open, disconnectAll }, null))
                {
                    pill.Show();
                    Label label = pill.Controls.OfType<Label>().First();
                    MethodInfo update = t.GetMethod("UpdateCount");
                    // Passing the live count (1 here) checks the singular wording, and the call
                    // with 0 after it checks that zero takes the plural.
                    update.Invoke(pill, new object[] { host.Server.Sessions.Count });
                    Assert.Equal("● TalneTix: 1 acesso ativo", label.Text);
                    update.Invoke(pill, new object[] { 0 });
                    Assert.Equal("● TalneTix: 0 acessos ativos", label.Text);

                    // PerformClick raises Click on this thread before it returns, so the session
                    // list can be checked right away without waiting.
                    pill.Controls.OfType<Button>().First(b => b.Text == "Encerrar").PerformClick();
                    Assert.True(host.Server.Sessions.IsEmpty);
                    pill.Controls.OfType<Button>().First(b => b.Text == "Abrir").PerformClick();
                    Assert.True(opened);
                }
            }
        }
    }
}
