using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Drawing;

namespace TorleZa
{
    // ================================================================
    // DashboardForm — ícone da marca
    // ================================================================

    public static class DashboardForm
    {
        /// <summary>
        /// Falls back to the stock application icon when the embedded resource is missing, empty or
        /// unreadable.
        /// </summary>
        public static Icon CreateBrandIcon()
        {
            try
            {
                byte[] bytes = ResourceLoader.ReadEmbeddedBytes("TalneTix.ico");
                if (bytes != null && bytes.Length > 0)
                {
                    using (MemoryStream ms = new MemoryStream(bytes))
                    {
                        return new Icon(ms);
                    }
                }
            }
            catch { }

            return SystemIcons.Application;
        }
    }

    // ================================================================
    // SessionPillForm — pill flutuante canto inferior direito
    // ================================================================

    internal sealed class SessionPillForm : Form
    {
        private readonly Label _lblText;
        private Point _dragStart;
        private bool _dragging;

        public SessionPillForm(Action onOpenDashboard, Action onDisconnectAll)
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            // Together with ShowWithoutActivation, the bar stays above other windows without
            // taking focus from them.
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            Size = new Size(340, 42);
            BackColor = Color.FromArgb(15, 36, 58);
            ForeColor = Color.White;

            Rectangle workingArea = Screen.PrimaryScreen.WorkingArea;
            // Placed at the bottom right of the primary screen's working area, which excludes the
            // taskbar.
            Location = new Point(workingArea.Right - Width - 16, workingArea.Bottom - Height - 14);

            _lblText = new Label
            {
                Text = "● TalneTix: 1 acesso ativo",
                ForeColor = Color.FromArgb(52, 165, 136),
                Font = new Font("Segoe UI Semibold", 9F, FontStyle.Bold),
                Location = new Point(14, 11),
                AutoSize = true,
                Cursor = Cursors.SizeAll
            };

            var btnOpen = new Button
            {
                Text = "Abrir",
                BackColor = Color.FromArgb(29, 111, 90),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Size = new Size(58, 26),
                Location = new Point(202, 8),
                Font = new Font("Segoe UI Semibold", 8.2F, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            btnOpen.FlatAppearance.BorderSize = 0;
            // Both callbacks may be null, in which case the buttons do nothing.
            btnOpen.Click += (s, e) => { if (onOpenDashboard != null) onOpenDashboard(); };

            var btnClose = new Button
            {
                Text = "Encerrar",
                BackColor = Color.FromArgb(220, 38, 38),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Size = new Size(64, 26),
                Location = new Point(266, 8),
                Font = new Font("Segoe UI Semibold", 8.2F, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            btnClose.FlatAppearance.BorderSize = 0;
            btnClose.Click += (s, e) => { if (onDisconnectAll != null) onDisconnectAll(); };

            // The grab point and later moves are in the coordinates of the same control, so the
            // grabbed spot stays under the pointer.
            MouseEventHandler down = (s, e) =>
            {
                if (e.Button == MouseButtons.Left)
                {
                    _dragging = true;
                    _dragStart = e.Location;
                }
            };
            MouseEventHandler move = (s, e) =>
            {
                if (_dragging) Location = new Point(Left + e.X - _dragStart.X, Top + e.Y - _dragStart.Y);
            };
            MouseEventHandler up = (s, e) => { _dragging = false; };

            MouseDown += down;
            MouseMove += move;
            MouseUp += up;
            // The label covers part of the bar, so it needs the same handlers or drags starting on
            // the text would be lost.
            _lblText.MouseDown += down;
            _lblText.MouseMove += move;
            _lblText.MouseUp += up;

            Controls.AddRange(new Control[] { _lblText, btnOpen, btnClose });
        }

        protected override bool ShowWithoutActivation
        {
            get { return true; }
        }

        public void UpdateCount(int count)
        {
            // Exactly 1 uses the singular. Any other count, including 0, uses the plural.
            _lblText.Text = count == 1 ? "● TalneTix: 1 acesso ativo" : "● TalneTix: " + count + " acessos ativos";
        }
    }
}
