/*
 * Opens the remote viewer form against an in-process TestHost that captures and drives the same X
 * display, and inspects it from the test thread through Control.Invoke. One test waits for a frame
 * in the picture box and simulates a click at 95% of the shown image. It then uses xdotool to
 * check that the real pointer moved to 95% of the host's target bounds. The other test checks the
 * status label after a refused ticket and after the host ends the session. Closing a form is
 * expected to end its host session.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using TorleZa;
using Xunit;

namespace TalneTix.Tests
{
    public class RemoteViewerTests
    {
        /// <summary>Opens the viewer on its own STA thread with a message loop, as a dashboard would.</summary>
        private static RemoteViewerForm Open(string baseUrl, string ticket)
        {
            RemoteViewerForm form = null;
            var shown = new ManualResetEvent(false);
            // A background thread doesn't keep the test process alive if a viewer stays open, and
            // WinForms expects an STA thread for its message loop.
            var ui = new Thread(() =>
            {
                form = new RemoteViewerForm(baseUrl, ticket, "PC Teste", "123 456 789");
                form.Shown += (s, e) => shown.Set();
                Application.Run(form);
            }) { IsBackground = true };
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            // Shown fires only once the form's loop is running, so Invoke calls after this have a
            // window handle to marshal to.
            Assert.True(shown.WaitOne(10000), "viewer not shown");
            return form;
        }

        /// <summary>
        /// Runs f on the control's UI thread and casts the boxed result back to T.
        /// </summary>
        private static T OnUi<T>(Control c, Func<T> f) { return (T)c.Invoke(f); }

        private static bool WaitFor(Func<bool> cond, int ms = 15000)
        {
            var sw = Stopwatch.StartNew();
            // Polls every 50 ms and returns false as soon as a failed check finds more than ms
            // elapsed.
            while (!cond()) { if (sw.ElapsedMilliseconds > ms) return false; Thread.Sleep(50); }
            return true;
        }

        /// <summary>
        /// The first Label among the form's direct controls is read as the status line.
        /// </summary>
        private static string Status(Form f) { return OnUi(f, () => f.Controls.OfType<Label>().First().Text); }

        private static Point Pointer()
        {
            var p = Process.Start(new ProcessStartInfo("xdotool", "getmouselocation") { UseShellExecute = false, RedirectStandardOutput = true });
            string o = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            // Only the two numbers after "x:" and "y:" in xdotool's output are read.
            Match m = Regex.Match(o, @"x:(\d+) y:(\d+)");
            return new Point(int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value));
        }

        [Fact]
        public void ViewerShowsHostFramesAndClickReachesHost()
        {
            // The host streams and drives this same X screen: the pointer starts away from the
            // window and the click lands on a spot outside it, so no mirrored moves follow.
            Process.Start("xdotool", "mousemove 2 2").WaitForExit();
            using (var host = new TestHost())
            {
                RemoteViewerForm form = Open(host.BaseUrl, host.Ticket());
                PictureBox pic = OnUi(form, () => form.Controls.OfType<PictureBox>().First());
                Assert.True(WaitFor(() => OnUi(form, () => pic.Image != null)), Status(form));
                Assert.Single(host.Server.Sessions);

                // A click at 95% of the picture's image area (Zoom mode centres the image).
                OnUi(form, () =>
                {
                    Size img = pic.Image.Size, box = pic.ClientSize;
                    // Zoom scales by the smaller ratio and centres the image, so the offset is
                    // half the unused space. For example, a 1920×1080 image in an 800×600 box
                    // gives k ≈ 0.4167 and an 800×450 image 75 px from the top, so the click lands
                    // at (760, 502).
                    float k = Math.Min((float)box.Width / img.Width, (float)box.Height / img.Height);
                    var e = new MouseEventArgs(MouseButtons.Left, 1, (int)((box.Width - img.Width * k) / 2 + 0.95f * img.Width * k),
                        (int)((box.Height - img.Height * k) / 2 + 0.95f * img.Height * k), 0);
                    // OnMouseDown and OnMouseUp are protected, so reflection raises the picture's
                    // mouse events without a real click.
                    MethodInfo down = typeof(Control).GetMethod("OnMouseDown", BindingFlags.Instance | BindingFlags.NonPublic);
                    MethodInfo up = typeof(Control).GetMethod("OnMouseUp", BindingFlags.Instance | BindingFlags.NonPublic);
                    down.Invoke(pic, new object[] { e });
                    up.Invoke(pic, new object[] { e });
                    return 0;
                });
                // Target 0's bounds are where the host maps the click, and 4 px of slack covers
                // rounding on both sides.
                Rectangle screen = VideoStreamEngine.GetTargetBounds(0);
                Point want = new Point(screen.X + (int)(0.95 * screen.Width), screen.Y + (int)(0.95 * screen.Height));
                Assert.True(WaitFor(() => { Point p = Pointer(); return Math.Abs(p.X - want.X) <= 4 && Math.Abs(p.Y - want.Y) <= 4; }, 5000),
                    "pointer at " + Pointer() + ", expected " + want);

                // Closing the window closes the WebSocket, which ends the host's session.
                form.Invoke(new Action(form.Close));
                Assert.True(WaitFor(() => host.Server.Sessions.IsEmpty, 5000));
            }
        }

        [Fact]
        public void ViewerShowsMessageOnRefusedTicketAndClosedHost()
        {
            using (var host = new TestHost())
            {
                RemoteViewerForm refused = Open(host.BaseUrl, "bilhete-invalido");
                // A refused ticket leaves no session on the host and a status starting with the
                // connection-failed message.
                Assert.True(WaitFor(() => Status(refused).StartsWith("Não foi possível conectar"), 10000), Status(refused));
                Assert.True(host.Server.Sessions.IsEmpty);
                refused.Invoke(new Action(refused.Close));

                RemoteViewerForm form = Open(host.BaseUrl, host.Ticket());
                Assert.True(WaitFor(() => host.Server.Sessions.Count == 1, 10000), Status(form));
                // Ending the session from the host side must turn the viewer's status into that
                // exact text.
                host.Server.DisconnectAllSessions();
                Assert.True(WaitFor(() => Status(form) == "O computador remoto encerrou a conexão.", 10000), Status(form));
                form.Invoke(new Action(form.Close));
            }
        }
    }
}
