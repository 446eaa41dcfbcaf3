using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace Snout
{
    /// <summary>
    /// A frameless dialog to find a person on the server. Every change of the text searches
    /// again, an empty box lists everyone, and picking a row closes the dialog with OK and the
    /// person in Selected.
    /// </summary>
    internal sealed class NewChatForm : Form
    {
        private const TextFormatFlags Line = TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix;

        private readonly SnoutApi _api;
        private readonly FieldBox _query;
        private readonly ListBox _results;
        private readonly Label _status;
        /// <summary>
        /// Counts the searches started. An answer whose number is no longer the newest belongs to
        /// older text and is dropped.
        /// </summary>
        private int _generation;

        public UserDto Selected { get; private set; }

        public NewChatForm(SnoutApi api)
        {
            _api = api;

            Text = "New chat";
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            BackColor = Ui.Canvas;
            ForeColor = Ui.Text;
            Font = Ui.Body;
            DoubleBuffered = true;
            ClientSize = new Size(440, 520);

            Label title = new Label
            {
                Text = "New chat",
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

            _query = new FieldBox("Search by name or username", false) { LeadGlyph = "\uE721" };
            _query.SetBounds(24, 76, ClientSize.Width - 48, 42);
            _query.Input.TextChanged += delegate { Search(); };
            _query.Input.KeyDown += delegate(object sender, KeyEventArgs e)
            {
                // Down moves into the results; Enter takes the first one.
                if (_results.Items.Count == 0) return;
                if (e.KeyCode == Keys.Down)
                {
                    _results.SelectedIndex = 0;
                    _results.Focus();
                }
                else if (e.KeyCode == Keys.Return)
                {
                    e.SuppressKeyPress = true;
                    Pick(0);
                }
            };

            _results = new ListBox
            {
                DrawMode = DrawMode.OwnerDrawFixed,
                ItemHeight = 56,
                IntegralHeight = false,
                BorderStyle = BorderStyle.None,
                BackColor = Ui.Canvas,
                ForeColor = Ui.Text,
                Cursor = Cursors.Hand,
                Location = new Point(12, 132),
                Size = new Size(ClientSize.Width - 24, ClientSize.Height - 144),
            };
            _results.DrawItem += DrawPerson;
            // The row under the mouse is selected, so it shows as the one a click picks.
            _results.MouseMove += delegate(object sender, MouseEventArgs e)
            {
                int index = _results.IndexFromPoint(e.Location);
                if (index >= 0 && index != _results.SelectedIndex) _results.SelectedIndex = index;
            };
            _results.MouseClick += delegate(object sender, MouseEventArgs e)
            {
                int index = _results.IndexFromPoint(e.Location);
                if (e.Button == MouseButtons.Left && index >= 0) Pick(index);
            };
            _results.KeyDown += delegate(object sender, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Return && _results.SelectedIndex >= 0) Pick(_results.SelectedIndex);
            };

            _status = new Label
            {
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleCenter,
                Font = Ui.BodySmall,
                ForeColor = Ui.SubText,
                BackColor = Ui.Canvas,
                Location = new Point(24, 160),
                Size = new Size(ClientSize.Width - 48, 60),
                Visible = false,
            };

            Controls.AddRange(new Control[] { _status, title, close, _query, _results });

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

            // The first search waits for Shown, because its answer needs the window's handle.
            Shown += delegate
            {
                _query.Input.Focus();
                Search();
            };
        }

        /// <summary>
        /// Asks the server on a pool thread. The answer comes back through BeginInvoke, and only
        /// the newest search may show its people, "No one found" or its failure.
        /// </summary>
        private void Search()
        {
            int generation = ++_generation;
            string query = _query.Value.Trim();
            ThreadPool.QueueUserWorkItem(delegate
            {
                List<UserDto> found = null;
                string failure = null;
                try
                {
                    found = _api.SearchUsers(query);
                }
                catch (Exception ex)
                {
                    failure = ex.Message;
                }
                try
                {
                    // BeginInvoke throws once the dialog's handle is gone; the answer is then dropped.
                    BeginInvoke((Action)delegate
                    {
                        if (IsDisposed || generation != _generation) return;
                        _results.BeginUpdate();
                        _results.Items.Clear();
                        if (found != null) _results.Items.AddRange(found.ToArray());
                        _results.EndUpdate();
                        _status.Text = failure ?? "No one found";
                        _status.ForeColor = failure != null ? Ui.Danger : Ui.SubText;
                        _status.Visible = _results.Items.Count == 0;
                    });
                }
                catch
                {
                }
            });
        }

        private void Pick(int index)
        {
            Selected = (UserDto)_results.Items[index];
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>A row: the avatar, the name and the @username below it.</summary>
        private void DrawPerson(object sender, DrawItemEventArgs e)
        {
            if (e.Index < 0) return;
            UserDto user = (UserDto)_results.Items[e.Index];
            Rectangle row = e.Bounds;
            bool selected = (e.State & DrawItemState.Selected) != 0;
            Ui.Fill(e.Graphics, row, 0, selected ? Ui.PanelHover : Ui.Canvas);
            Ui.Avatar(e.Graphics, new Rectangle(row.X + 12, row.Y + 8, 40, 40), user.DisplayName, user.Color, false);
            TextRenderer.DrawText(e.Graphics, user.DisplayName, Ui.DialogName, new Rectangle(row.X + 66, row.Y + 8, row.Width - 76, 22), Ui.Text, Line);
            TextRenderer.DrawText(e.Graphics, "@" + user.Username, Ui.Small, new Rectangle(row.X + 66, row.Y + 29, row.Width - 76, 18), Ui.SubText, Line);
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

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData != Keys.Escape) return base.ProcessCmdKey(ref msg, keyData);
            Close();
            return true;
        }
    }
}
