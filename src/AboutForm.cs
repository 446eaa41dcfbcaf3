/*
 * Builds a fixed-size borderless About dialog. It shows the logo, assembly version, a description
 * and acknowledgements, and has a button that opens the data folder in Explorer, a link that lists
 * embedded license texts, and two controls that close it. The constructor creates every control at
 * an absolute pixel position, and a Paint handler draws a one-pixel border around the form.
 * MakeDraggable wires left-button presses on the form, logo, title and version label. The
 * handle-creation override passes the new window handle to Native.SetRoundCorners.
 */
using System;
using System.Reflection;
using System.Windows.Forms;
using System.Drawing;
namespace Snout
{
    sealed class AboutForm : Form
    {
        public AboutForm()
        {
            Text = "About Snout";
            // Without a border there is no system title bar, so moving the window relies on
            // MakeDraggable, and closing relies on the Close button and the glyph button at top
            // right.
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            BackColor = Ui.Canvas;
            ForeColor = Ui.Text;
            Font = Ui.Body;
            DoubleBuffered = true;
            // All positions below are hard-coded against this 480 by 468 client area. For example,
            // the Close button's left edge is 480 - 138 = 342 and the glyph button's is 480 - 46 =
            // 434, so resizing means moving controls by hand.
            ClientSize = new Size(480, 468);

            PictureBox logo = new PictureBox();
            logo.Image = Ui.Logo(76);
            logo.Size = new Size(76, 76);
            logo.Location = new Point(28, 26);
            logo.SizeMode = PictureBoxSizeMode.Zoom;
            logo.BackColor = Color.Transparent;

            Label title = new Label();
            title.Text = "SNOUT";
            title.AutoSize = true;
            title.Font = new Font("Segoe UI Semibold", 25, FontStyle.Bold);
            title.ForeColor = Ui.Accent;
            title.BackColor = Color.Transparent;
            title.Location = new Point(122, 26);

            Label version = new Label();
            version.Text = "Version " + Assembly.GetExecutingAssembly().GetName().Version + "  ·  your own messenger";
            version.AutoSize = true;
            version.Font = Ui.Small;
            version.ForeColor = Ui.Muted;
            version.BackColor = Color.Transparent;
            version.Location = new Point(126, 70);

            Label body = new Label();
            body.Text = "Snout is a small, self-hosted messenger. Your account, your chats\nand your messages live on your Snout server — not on Telegram,\nand not with a middleman.\n\nThis is the native Windows client. It talks to a Snout server over a\nsimple JSON protocol, keeps your profile on this PC, and stays out\nof your way.";
            body.AutoSize = false;
            body.Font = Ui.Body;
            body.ForeColor = Color.FromArgb(206, 211, 222);
            body.BackColor = Color.Transparent;
            body.Location = new Point(30, 128);
            // With AutoSize off, the text wraps inside this fixed 420 by 150 box as well as at the
            // embedded newlines; text longer than the box is cut off.
            body.Size = new Size(420, 150);

            Label ack = new Label();
            ack.Text = "Native Windows UI · WebRTC calls via Edge WebView2\nEmoji: Twemoji (CC BY 4.0), Twitter and contributors";
            ack.AutoSize = true;
            ack.Font = Ui.Tiny;
            ack.ForeColor = Color.FromArgb(110, 118, 132);
            ack.BackColor = Color.Transparent;
            ack.Location = new Point(30, 300);

            Button folder = new Button();
            folder.Text = "Open Snout folder";
            folder.FlatStyle = FlatStyle.Flat;
            folder.BackColor = Ui.Card;
            folder.ForeColor = Ui.Text;
            folder.Size = new Size(160, 42);
            folder.Location = new Point(30, 340);
            folder.Cursor = Cursors.Hand;
            folder.FlatAppearance.BorderColor = Ui.Line;
            // Open does nothing when the folder path is empty or missing, and it logs rather than
            // throws if Explorer cannot start, so a click never raises an error here.
            folder.Click += new EventHandler(delegate(object sender, EventArgs e) { Open(SettingsStore.DataDirectory); });

            Button ok = new Button();
            ok.Text = "Close";
            // When the form is shown modally, this closes it and returns OK. Being both
            // AcceptButton and CancelButton, it also handles Enter and Escape.
            ok.DialogResult = DialogResult.OK;
            ok.FlatStyle = FlatStyle.Flat;
            ok.BackColor = Ui.Accent;
            ok.ForeColor = Ui.Ink;
            ok.Font = new Font("Segoe UI Semibold", 9.75f, FontStyle.Bold);
            ok.Size = new Size(108, 42);
            ok.Location = new Point(ClientSize.Width - 138, 340);
            ok.Cursor = Cursors.Hand;
            ok.FlatAppearance.BorderSize = 0;
            AcceptButton = ok;
            CancelButton = ok;

            GlyphButton close = new GlyphButton("\uE8BB");
            close.Size = new Size(34, 34);
            close.IsClose = true;
            close.Location = new Point(ClientSize.Width - 46, 16);
            // Close is called with no DialogResult set, so ShowDialog returns Cancel from this
            // button rather than the OK that the Close button gives.
            close.Click += new EventHandler(delegate(object sender, EventArgs e) { Close(); });

            Label notice = new Label();
            notice.Text = "Snout is independent software. Telegram is a trademark of Telegram FZ-LLC.";
            notice.AutoSize = false;
            notice.Font = Ui.Tiny;
            notice.ForeColor = Color.FromArgb(100, 108, 122);
            notice.BackColor = Color.Transparent;
            notice.Location = new Point(30, 418);
            notice.Size = new Size(420, 20);

            // The license link is not in this batch; it is added on its own after its click
            // handler is set up.
            Controls.AddRange(new Control[] { logo, title, version, body, ack, folder, ok, close, notice });

            LinkLabel licenses = new LinkLabel();
            licenses.Text = "Third-party licenses";
            licenses.AutoSize = true;
            licenses.LinkColor = Ui.Link;
            licenses.Location = new Point(30, 390);
            licenses.LinkClicked += new LinkLabelLinkClickedEventHandler(delegate(object sender, LinkLabelLinkClickedEventArgs e)
            {
                // A new viewer is built on every click and disposed when its modal loop ends, so
                // nothing carries over between clicks.
                using (Form viewer = new Form())
                {
                    viewer.Text = "Snout licenses";
                    viewer.Size = new Size(700, 500);
                    viewer.StartPosition = FormStartPosition.CenterParent;
                    using (RichTextBox text = new RichTextBox())
                    {
                        text.Dock = DockStyle.Fill;
                        text.ReadOnly = true;
                        text.BackColor = Ui.Canvas;
                        text.ForeColor = Ui.Text;
                        Assembly assembly = Assembly.GetExecutingAssembly();
                        foreach (string resourceName in assembly.GetManifestResourceNames())
                        {
                            // Only resources whose names start with "Snout.License." are shown,
                            // and the comparison is ordinal and case-sensitive. The prefix is
                            // stripped to make each heading, so a resource named
                            // "Snout.License.Foo.txt" is headed "Foo.txt".
                            if (!resourceName.StartsWith("Snout.License.", StringComparison.Ordinal)) continue;
                            using (System.IO.Stream stream = assembly.GetManifestResourceStream(resourceName))
                            using (System.IO.StreamReader reader = new System.IO.StreamReader(stream))
                            {
                                text.AppendText(resourceName.Substring("Snout.License.".Length) + "\n\n" + reader.ReadToEnd() + "\n\n");
                            }
                        }
                        viewer.Controls.Add(text);
                        // The About form is passed as owner, so it stays blocked until the viewer
                        // is closed.
                        viewer.ShowDialog(this);
                    }
                }
            });
            Controls.Add(licenses);

            MakeDraggable(this);
            MakeDraggable(logo);
            MakeDraggable(title);
            MakeDraggable(version);
            this.Paint += new PaintEventHandler(delegate(object sender, PaintEventArgs e)
            {
                using (Pen border = new Pen(Ui.Line, 1))
                    e.Graphics.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
            });
        }

        /// <summary>
        /// On a left-button press over the given control, this releases mouse capture and sends a
        /// fixed message to the form's own Handle rather than the control's, so presses on child
        /// labels act on the form itself.
        /// </summary>
        private void MakeDraggable(Control control)
        {
            control.MouseDown += new MouseEventHandler(delegate(object sender, MouseEventArgs e)
            {
                if (e.Button == MouseButtons.Left)
                {
                    Native.ReleaseCapture();
                    Native.SendMessage(Handle, 0xA1, (IntPtr)2, IntPtr.Zero);
                }
            });
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            // The base call comes first so that Handle exists before Native.SetRoundCorners gets
            // it; because this override runs on every handle creation, a recreated handle is
            // handled again.
            base.OnHandleCreated(e);
            Native.SetRoundCorners(Handle);
        }

        private static void Open(string target)
        {
            // The path is quoted so that a folder path containing spaces reaches explorer.exe as
            // one argument.
            try { if (!string.IsNullOrEmpty(target) && System.IO.Directory.Exists(target)) System.Diagnostics.Process.Start("explorer.exe", "\"" + target + "\""); }
            catch (Exception ex) { Log.Write("Could not open " + target, ex); }
        }
    }
}
