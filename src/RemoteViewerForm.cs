using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace TorleZa
{
    // ================================================================
    // RemoteViewerForm — tela de outro computador TalneTix
    // ================================================================

    /// <summary>
    /// Client side of the host's /ws WebSocket: shows the streamed screen scaled to fit and sends
    /// mouse and keyboard input back. Every failure ends as a message in the window.
    /// </summary>
    public class RemoteViewerForm : Form
    {
        private readonly PictureBox _picture;
        private readonly Label _lblStatus;
        private readonly ClientWebSocket _ws = new ClientWebSocket();
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer { MaxJsonLength = 4 * 1024 * 1024 };
        private readonly System.Windows.Forms.Timer _pingTimer = new System.Windows.Forms.Timer { Interval = 2000 };
        private readonly Uri _uri;
        private readonly string _hostName;
        private readonly object _sendLock = new object();
        // Sends are chained so they go out one at a time and in order, off the UI thread.
        private Task _sendTail = Task.FromResult(0);
        private volatile int _rttMs;
        private volatile bool _closing;

        public RemoteViewerForm(string baseUrl, string ticket, string hostName, string deskId)
        {
            _hostName = hostName;
            UriBuilder ub = new UriBuilder(baseUrl);
            ub.Scheme = ub.Scheme == "https" ? "wss" : "ws";
            ub.Path = ub.Path.TrimEnd('/') + "/ws";
            ub.Query = "ticket=" + Uri.EscapeDataString(ticket ?? "");
            _uri = ub.Uri;

            Text = "TalneTix — " + hostName + " (" + deskId + ")";
            Icon = DashboardForm.CreateBrandIcon();
            Size = new Size(1024, 640);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.Black;
            KeyPreview = true;

            _picture = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.Black };
            _lblStatus = new Label
            {
                Dock = DockStyle.Top,
                Height = 28,
                TextAlign = ContentAlignment.MiddleCenter,
                BackColor = Color.FromArgb(15, 36, 58),
                ForeColor = Color.White,
                Font = new Font("Segoe UI Semibold", 9F, FontStyle.Bold),
                Text = "Conectando a " + hostName + "..."
            };
            Controls.Add(_picture);
            Controls.Add(_lblStatus);

            _picture.MouseMove += (s, e) => SendMouse(s, e, "move");
            _picture.MouseDown += (s, e) => SendMouse(s, e, "down");
            _picture.MouseUp += (s, e) => SendMouse(s, e, "up");
            // The wheel may reach the form (it holds the focus) or the picture.
            _picture.MouseWheel += (s, e) => SendMouse(s, e, "wheel");
            MouseWheel += (s, e) => SendMouse(s, e, "wheel");
            // WinForms' key codes are the Windows virtual-key codes.
            KeyDown += (s, e) => { Send(new { t = "key", vk = (int)e.KeyCode, down = true }); e.Handled = true; };
            KeyUp += (s, e) => { Send(new { t = "key", vk = (int)e.KeyCode, down = false }); e.Handled = true; };
            _pingTimer.Tick += (s, e) => Send(new { t = "ping", ts = (long)Environment.TickCount });
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Started once the handle exists, so the loop can always marshal to this window.
            new Thread(ReceiveLoop) { IsBackground = true, Name = "TalneTixViewer" }.Start();
        }

        // Arrows, Tab and the like go to the remote computer instead of moving the focus here.
        protected override bool IsInputKey(Keys keyData)
        {
            return true;
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            _closing = true;
            _pingTimer.Stop();
            lock (_sendLock)
            {
                _sendTail = _sendTail.ContinueWith(t =>
                {
                    try { _ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).Wait(1000); } catch { }
                    _cts.Cancel();
                    _ws.Dispose();
                }, TaskScheduler.Default);
            }
            base.OnFormClosed(e);
        }

        private void ReceiveLoop()
        {
            bool connected = false;
            string end = "O computador remoto encerrou a conexão.";
            try
            {
                _ws.ConnectAsync(_uri, _cts.Token).Wait();
                connected = true;
                UI(() => { _lblStatus.Text = "Conectado a " + _hostName + ". Aguardando a tela..."; _pingTimer.Start(); });

                byte[] buf = new byte[64 * 1024];
                MemoryStream msg = new MemoryStream();
                while (_ws.State == WebSocketState.Open)
                {
                    WebSocketReceiveResult r = _ws.ReceiveAsync(new ArraySegment<byte>(buf), _cts.Token).Result;
                    if (r.MessageType == WebSocketMessageType.Close) break;
                    msg.Write(buf, 0, r.Count);
                    if (!r.EndOfMessage) continue;
                    byte[] data = msg.ToArray();
                    msg.SetLength(0);
                    if (r.MessageType == WebSocketMessageType.Text) HandleText(Encoding.UTF8.GetString(data));
                    else if (data.Length > 14 && data[0] == 0x01) HandleFrame(data);
                }
            }
            catch
            {
                end = connected
                    ? "Conexão perdida com o computador remoto."
                    : "Não foi possível conectar a " + _hostName + ": acesso recusado ou computador indisponível.";
            }
            if (_closing) return;
            UI(() => { _pingTimer.Stop(); _lblStatus.Text = end; _lblStatus.Visible = true; });
        }

        private void HandleText(string text)
        {
            Dictionary<string, object> m = _json.Deserialize<Dictionary<string, object>>(text);
            object t;
            if (m == null || !m.TryGetValue("t", out t)) return;
            if ((string)t == "hello")
            {
                // The first monitor of the hello is streamed.
                int monitor = 0;
                object mons;
                if (m.TryGetValue("monitors", out mons) && mons is System.Collections.IList list && list.Count > 0)
                    monitor = Convert.ToInt32(((Dictionary<string, object>)list[0])["Index"]);
                Send(new { t = "stream", monitor = monitor, fps = 20, scale = 75, quality = 60 });
            }
            else if ((string)t == "pong")
            {
                _rttMs = Math.Max(0, Environment.TickCount - Convert.ToInt32(m["ts"]));
            }
        }

        private void HandleFrame(byte[] data)
        {
            long seq = BitConverter.ToUInt32(data, 10);
            // The stream stays open for the image's lifetime, as GDI+ requires.
            Image img = Image.FromStream(new MemoryStream(data, 14, data.Length - 14));
            UI(() =>
            {
                Image old = _picture.Image;
                _picture.Image = img;
                if (old != null) old.Dispose();
                _lblStatus.Visible = false;
                // Acknowledged once shown, so a slow window slows the host's sending down.
                Send(new { t = "ack", seq = seq, rtt = _rttMs });
            });
        }

        private void SendMouse(object sender, MouseEventArgs e, string action)
        {
            Image img = _picture.Image;
            if (img == null) return;
            Point p = _picture.PointToClient(((Control)sender).PointToScreen(e.Location));
            // Zoom mode centres the image at the largest scale that fits.
            float scale = Math.Min((float)_picture.ClientSize.Width / img.Width, (float)_picture.ClientSize.Height / img.Height);
            float w = img.Width * scale, h = img.Height * scale;
            double x = Math.Max(0, Math.Min(1, (p.X - (_picture.ClientSize.Width - w) / 2) / w));
            double y = Math.Max(0, Math.Min(1, (p.Y - (_picture.ClientSize.Height - h) / 2) / h));
            string b = e.Button == MouseButtons.Right ? "right" : e.Button == MouseButtons.Middle ? "middle" : "left";
            Send(new { t = "mouse", a = action, x = x, y = y, b = b, d = e.Delta });
        }

        private void Send(object message)
        {
            if (_closing) return;
            byte[] data = Encoding.UTF8.GetBytes(_json.Serialize(message));
            lock (_sendLock)
            {
                _sendTail = _sendTail.ContinueWith(t =>
                {
                    try
                    {
                        if (_ws.State == WebSocketState.Open)
                            _ws.SendAsync(new ArraySegment<byte>(data), WebSocketMessageType.Text, true, _cts.Token).Wait();
                    }
                    catch { }
                }, TaskScheduler.Default);
            }
        }

        private void UI(Action action)
        {
            try { if (!_closing && !IsDisposed) BeginInvoke(action); } catch (InvalidOperationException) { }
        }
    }
}
