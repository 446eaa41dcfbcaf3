using System;
using System.Drawing;
using System.Windows.Forms;

namespace Snout
{
    /// <summary>
    /// A frameless dialog for the display name, the accent colour and the window and tray
    /// options. It changes nothing itself: after OK the caller reads DisplayNameValue and calls
    /// ApplyTo.
    /// </summary>
    internal sealed class SettingsForm : Form
    {
        /// <summary>The accent swatches, as "#RRGGBB" strings; the first is Snout's default blue.</summary>
        private static readonly string[] Accents = { "#3390EC", "#4FAE4E", "#E8873A", "#D9508A", "#8E6CEF", "#2AA8A8" };

        private readonly FieldBox _name;
        private readonly CheckBox _alwaysOnTop;
        private readonly CheckBox _autoStart;
        private readonly CheckBox _closeToTray;
        private readonly CheckBox _notifications;
        private readonly Button[] _swatches = new Button[Accents.Length];
        /// <summary>
        /// The chosen accent. No saved accent means Snout's default, the first swatch; an accent
        /// saved outside the swatches stays until one is clicked.
        /// </summary>
        private string _accent;

        public SettingsForm(AppSettings settings)
        {
            _accent = settings.Accent ?? Accents[0];

            Text = "Settings";
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            BackColor = Ui.Canvas;
            ForeColor = Ui.Text;
            Font = Ui.Body;
            DoubleBuffered = true;
            ClientSize = new Size(440, 452);

            Label title = new Label
            {
                Text = "Settings",
                AutoSize = true,
                Font = new Font("Segoe UI Semibold", 16f, FontStyle.Bold),
                ForeColor = Ui.Text,
                BackColor = Color.Transparent,
                Location = new Point(24, 22),
            };

            GlyphButton close = new GlyphButton("\uE8BB")
            {
                Size = new Size(34, 34),
                IsClose = true,
                Location = new Point(ClientSize.Width - 46, 18),
            };
            close.Click += delegate { Close(); };

            _name = new FieldBox("Your name as others see it", false) { Value = settings.DisplayName ?? string.Empty };
            _name.SetBounds(24, 104, ClientSize.Width - 48, 44);

            for (int i = 0; i < Accents.Length; i++)
            {
                string accent = Accents[i];
                Button swatch = new Button
                {
                    FlatStyle = FlatStyle.Flat,
                    BackColor = ColorTranslator.FromHtml(accent),
                    Size = new Size(40, 32),
                    Location = new Point(24 + i * 50, 186),
                    Cursor = Cursors.Hand,
                    TabStop = false,
                };
                swatch.FlatAppearance.BorderColor = Ui.Text;
                swatch.Click += delegate
                {
                    _accent = accent;
                    MarkAccent();
                };
                _swatches[i] = swatch;
            }
            MarkAccent();

            _alwaysOnTop = Option("Always on top", settings.AlwaysOnTop, 246);
            _autoStart = Option("Start with Windows", settings.AutoStart, 278);
            _closeToTray = Option("Close to tray", settings.CloseToTray, 310);
            _notifications = Option("Notifications", settings.Notifications, 342);

            Button cancel = new Button
            {
                Text = "Cancel",
                DialogResult = DialogResult.Cancel,
                FlatStyle = FlatStyle.Flat,
                BackColor = Ui.Card,
                ForeColor = Ui.Text,
                Size = new Size(100, 40),
                Location = new Point(ClientSize.Width - 236, 388),
                Cursor = Cursors.Hand,
            };
            cancel.FlatAppearance.BorderColor = Ui.Line;

            Button save = new Button
            {
                Text = "Save",
                DialogResult = DialogResult.OK,
                FlatStyle = FlatStyle.Flat,
                BackColor = Ui.Accent,
                ForeColor = Ui.Ink,
                Font = new Font("Segoe UI Semibold", 9.75f, FontStyle.Bold),
                Size = new Size(102, 40),
                Location = new Point(ClientSize.Width - 126, 388),
                Cursor = Cursors.Hand,
            };
            save.FlatAppearance.BorderSize = 0;

            AcceptButton = save;
            CancelButton = cancel;

            Controls.AddRange(new Control[]
            {
                title, close, Caption("Display name", 84), _name, Caption("Accent colour", 166),
                _alwaysOnTop, _autoStart, _closeToTray, _notifications, cancel, save,
            });
            Controls.AddRange(_swatches);

            // The frameless dialog has no caption, so the form and its title start a drag.
            MakeDraggable(this);
            MakeDraggable(title);

            Paint += delegate(object sender, PaintEventArgs e)
            {
                using (Pen pen = new Pen(Ui.Line, 1f))
                {
                    e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
                }
            };

            Shown += delegate { _name.Input.Focus(); };
        }

        /// <summary>The name typed, trimmed. MainForm sends it to the server when it changed.</summary>
        public string DisplayNameValue
        {
            get { return _name.Value.Trim(); }
        }

        /// <summary>
        /// Writes the accent and the four options. The name stays out of the settings: it belongs
        /// to the server, and comes back from there.
        /// </summary>
        public void ApplyTo(AppSettings settings)
        {
            settings.Accent = _accent;
            settings.AlwaysOnTop = _alwaysOnTop.Checked;
            settings.AutoStart = _autoStart.Checked;
            settings.CloseToTray = _closeToTray.Checked;
            settings.Notifications = _notifications.Checked;
        }

        /// <summary>The chosen swatch gets a light frame, the others none. The comparison ignores case.</summary>
        private void MarkAccent()
        {
            for (int i = 0; i < Accents.Length; i++)
            {
                _swatches[i].FlatAppearance.BorderSize = string.Equals(Accents[i], _accent, StringComparison.OrdinalIgnoreCase) ? 2 : 0;
            }
        }

        private CheckBox Option(string text, bool value, int y)
        {
            CheckBox box = new CheckBox
            {
                Text = text,
                Checked = value,
                AutoSize = true,
                FlatStyle = FlatStyle.Flat,
                ForeColor = Ui.Text,
                BackColor = Color.Transparent,
                Location = new Point(24, y),
                Cursor = Cursors.Hand,
            };
            box.FlatAppearance.BorderColor = Ui.Line;
            return box;
        }

        private Label Caption(string text, int y)
        {
            return new Label
            {
                Text = text,
                AutoSize = true,
                Font = Ui.Small,
                ForeColor = Ui.Muted,
                BackColor = Color.Transparent,
                Location = new Point(26, y),
            };
        }

        private void MakeDraggable(Control control)
        {
            control.MouseDown += delegate(object sender, MouseEventArgs e)
            {
                if (e.Button != MouseButtons.Left) return;
                // WM_NCLBUTTONDOWN (0xA1) with HTCAPTION (2), after the capture is released, lets
                // Windows move the dialog as if its caption were pressed.
                Native.ReleaseCapture();
                Native.SendMessage(Handle, 0xA1, (IntPtr)2, IntPtr.Zero);
            };
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            Native.SetRoundCorners(Handle);
        }
    }
}
