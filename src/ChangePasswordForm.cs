/*
 * Collects the current password and a new one typed twice, checks them locally, and then calls
 * SnoutApi.ChangePassword on a thread-pool thread so the dialog keeps responding. OnSave is the
 * only path to the server. It validates the input, puts the form into a busy state and hands the
 * call off. The worker passes the outcome back with BeginInvoke, where the busy state is undone.
 * Then either the error text is shown, or a confirmation box appears and the dialog closes with
 * DialogResult.OK. The _busy flag links these steps and blocks a second request while one is
 * running.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace Snout
{
    /// <summary>
    /// A small frameless dialog for changing your password from inside a
    /// running session. The current password is still required.
    /// </summary>
    internal sealed class ChangePasswordForm : Form
    {
        /// <summary>
        /// Message and hit-test code that MakeDraggable sends so Windows starts a native move of
        /// the whole window.
        /// </summary>
        private const int WM_NCLBUTTONDOWN = 0xA1;
        private const int HTCAPTION = 2;

        private readonly SnoutApi _api;
        private readonly FieldBox _current;
        private readonly FieldBox _next;
        private readonly FieldBox _confirm;
        private readonly Label _message;
        private readonly Button _save;
        /// <summary>
        /// Set from the moment a request starts until its result is handled on the UI thread; while
        /// it is set, OnSave returns at once, so pressing Enter again cannot start a second
        /// request.
        /// </summary>
        private bool _busy;

        public ChangePasswordForm(SnoutApi api)
        {
            _api = api;

            Text = "Change password";
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            BackColor = Ui.Canvas;
            ForeColor = Ui.Text;
            Font = Ui.Body;
            DoubleBuffered = true;
            ClientSize = new Size(440, 408);

            Label title = new Label
            {
                Text = "Change password",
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

            Label currentCaption = Caption("Current password", 90);
            _current = new FieldBox("Your current password", false);
            _current.Input.UseSystemPasswordChar = true;
            // ClientSize.Width - 48 leaves a 24 px margin on both sides: 440 - 48 = 392 px wide,
            // starting at x 24.
            _current.SetBounds(24, 110, ClientSize.Width - 48, 44);

            Label nextCaption = Caption("New password", 168);
            _next = new FieldBox("At least 10 characters", false);
            _next.Input.UseSystemPasswordChar = true;
            _next.SetBounds(24, 188, ClientSize.Width - 48, 44);

            Label confirmCaption = Caption("Repeat new password", 246);
            _confirm = new FieldBox("Type it again", false);
            _confirm.Input.UseSystemPasswordChar = true;
            _confirm.SetBounds(24, 266, ClientSize.Width - 48, 44);

            _message = new Label
            {
                AutoSize = false,
                Text = string.Empty,
                Font = Ui.Small,
                ForeColor = Ui.Danger,
                BackColor = Color.Transparent,
                Location = new Point(26, 314),
                Size = new Size(ClientSize.Width - 52, 18),
            };

            Button cancel = new Button
            {
                Text = "Cancel",
                FlatStyle = FlatStyle.Flat,
                BackColor = Ui.Card,
                ForeColor = Ui.Text,
                Size = new Size(100, 40),
                Location = new Point(ClientSize.Width - 276, 344),
                Cursor = Cursors.Hand,
            };
            cancel.FlatAppearance.BorderColor = Ui.Line;
            cancel.Click += delegate { Close(); };

            _save = new Button
            {
                Text = "Update password",
                FlatStyle = FlatStyle.Flat,
                BackColor = Ui.Accent,
                ForeColor = Ui.Ink,
                Font = new Font("Segoe UI Semibold", 9.75f, FontStyle.Bold),
                Size = new Size(142, 40),
                Location = new Point(ClientSize.Width - 166, 344),
                Cursor = Cursors.Hand,
            };
            _save.FlatAppearance.BorderSize = 0;
            _save.Click += OnSave;

            // Enter triggers OnSave through _save, and Escape goes to the cancel button, whose
            // handler closes the dialog.
            AcceptButton = _save;
            CancelButton = cancel;

            Controls.AddRange(new Control[]
            {
                title, close, currentCaption, _current, nextCaption, _next,
                confirmCaption, _confirm, _message, cancel, _save,
            });

            // The form has no border and so no caption; both its background and the title label
            // start a window drag instead.
            MakeDraggable(this);
            MakeDraggable(title);

            Paint += delegate(object sender, PaintEventArgs e)
            {
                using (Pen pen = new Pen(Ui.Line, 1f))
                {
                    // Width - 1 and Height - 1 keep the 1 px outline inside the client area, so
                    // the right and bottom edges are not drawn off the form.
                    e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
                }
            };

            // Focus is set on Shown rather than in the constructor, because the input can only
            // take focus once the window is visible.
            Shown += delegate { _current.Input.Focus(); };
        }

        /// <summary>
        /// Builds a muted caption label at x 26, the same left edge as the message label, placed at
        /// the given y just above its field.
        /// </summary>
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

        /// <summary>
        /// WM_NCLBUTTONDOWN with HTCAPTION hands the rest of the gesture to
        /// Windows, which makes the control behave like a caption.
        /// </summary>
        private void MakeDraggable(Control control)
        {
            control.MouseDown += (sender, e) =>
            {
                // Only the left button starts a drag; other buttons fall through without effect.
                if (e.Button != MouseButtons.Left)
                {
                    return;
                }
                // Releasing the capture that the mouse-down took lets Windows take over the
                // gesture started by the message sent next.
                Native.ReleaseCapture();
                Native.SendMessage(Handle, WM_NCLBUTTONDOWN, (IntPtr)HTCAPTION, IntPtr.Zero);
            };
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Runs after the base call so a window handle exists to pass on; if the handle is
            // recreated, this runs again for the new one.
            Native.SetRoundCorners(Handle);
        }

        private void OnSave(object sender, EventArgs e)
        {
            if (_busy)
            {
                return;
            }
            // The values are read here on the UI thread, and the worker below uses only these
            // locals, because WinForms controls must not be touched from a pool thread.
            string current = _current.Value;
            string next = _next.Value;
            string confirm = _confirm.Value;

            // Checked here to spare the round trip and to say why.
            if (current.Length == 0)
            {
                _message.Text = "Enter your current password.";
                return;
            }
            // A 9-character new password stops here with a reason shown, while a 10-character one
            // passes on to the match check.
            if (next.Length < 10)
            {
                _message.Text = "A password needs at least 10 characters.";
                return;
            }
            // Plain string comparison, so a difference in letter case alone counts as a mismatch.
            if (next != confirm)
            {
                _message.Text = "The new passwords do not match.";
                return;
            }

            _busy = true;
            _save.Enabled = false;
            _save.Text = "Updating...";
            // Progress text is shown in the muted colour; the failure branch sets the danger
            // colour back before showing an error.
            _message.ForeColor = Ui.Muted;
            _message.Text = "Talking to your server...";
            UseWaitCursor = true;

            ThreadPool.QueueUserWorkItem(delegate
            {
                string failure = null;
                try
                {
                    _api.ChangePassword(current, next);
                }
                catch (Exception ex)
                {
                    // Only the exception's message is kept, and it later becomes the label text as
                    // it stands.
                    failure = ex.Message;
                }

                try
                {
                    // BeginInvoke queues the result onto the UI thread without making the worker
                    // wait for it.
                    BeginInvoke((Action)delegate
                    {
                        _busy = false;
                        _save.Enabled = true;
                        _save.Text = "Update password";
                        UseWaitCursor = false;

                        if (failure != null)
                        {
                            _message.ForeColor = Ui.Danger;
                            _message.Text = failure;
                            return;
                        }

                        // The confirmation box is owned by this dialog, and the dialog closes only
                        // after the user dismisses it.
                        MessageBox.Show(this, "Your password has been changed.", "Snout",
                            MessageBoxButtons.OK, MessageBoxIcon.Information);
                        DialogResult = DialogResult.OK;
                        Close();
                    });
                }
                catch
                {
                }
            });
        }
    }
}
