/*
 * Builds a borderless sign-in window that switches between signing in and creating an account on
 * the same card, and returns the outcome to its caller. The constructor creates every control at a
 * provisional position, and the Shown handler calls SetMode, which lays the fields out for the
 * current mode and resizes the window. Submitting validates the input on the UI thread and then
 * runs Login or Register on a pool thread. The worker marshals the result back with BeginInvoke to
 * Complete, which saves the credentials through SettingsStore and closes with DialogResult.OK. The
 * form also starts a reachability check when shown, and only the status line reports its result.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading;
using System.Windows.Forms;

[assembly: System.Reflection.AssemblyTitle("Snout")]
[assembly: System.Reflection.AssemblyVersion("1.3.1.0")]
[assembly: System.Reflection.AssemblyFileVersion("1.3.1.0")]

namespace Snout
{
    // Sign in screen: one card with a username and a password, and a single
    // click to switch between sign in and create account.
    internal sealed class LoginForm : Form
    {
        // Inputs are FieldBox controls. Labels, fields and the button share
        // one left edge.
        private const int CardWidth = 348;
        private const int FieldHeight = 52;
        /// <summary>
        /// Row pitch for one field: the label at top, the box 18 pixels lower (FieldGap), 52 pixels
        /// of box (FieldHeight) and 4 pixels of spacing, giving 74.
        /// </summary>
        private const int FieldStep = 74;
        private const int FieldGap = 18;
        /// <summary>
        /// Top of the first field label, placed below the subtitle, which ends at 188 + 24 = 212.
        /// </summary>
        private const int FieldsTop = 246;

        private readonly AppSettings _settings;
        private readonly PictureBox _logo;
        private readonly Label _headline;
        private readonly Label _subtitle;
        private readonly Label _displayLabel;
        private readonly FieldBox _display;
        private readonly Label _usernameLabel;
        private readonly FieldBox _username;
        private readonly Label _passwordLabel;
        private readonly FieldBox _password;
        private readonly Label _message;
        private readonly Button _primary;
        private readonly LinkLabel _switch;
        private readonly Label _footer;
        /// <summary>
        /// True while the card is in create-account mode; it also decides which password length
        /// OnSubmit requires and which button text SetBusy restores.
        /// </summary>
        private bool _register;
        /// <summary>
        /// Set by SetBusy while a request runs, so that a second click or Enter from AcceptButton
        /// cannot start another request.
        /// </summary>
        private bool _busy;

        /// <summary>
        /// Filled only by Complete on success, so a caller should read these only after a
        /// DialogResult.OK.
        /// </summary>
        public string ChosenServer { get; private set; }
        public AuthResult Auth { get; private set; }

        public LoginForm(AppSettings settings)
        {
            _settings = settings;
            Text = "Snout";
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Ui.Canvas;
            ForeColor = Ui.Text;
            Font = Ui.Body;
            DoubleBuffered = true;
            // KeyPreview lets the form's KeyDown handler see Escape even while focus is in a text
            // field.
            KeyPreview = true;
            Icon = LoadAppIcon();
            // Provisional size only; SetMode recomputes the height when the form is shown.
            ClientSize = new Size(456, 616);

            var close = new GlyphButton("\uE8BB") { IsClose = true, Size = new Size(40, 32), GlyphSize = 10f, Location = new Point(ClientSize.Width - 44, 6) };
            close.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };

            _logo = new PictureBox
            {
                Image = Ui.Logo(84),
                Size = new Size(84, 84),
                Location = new Point((ClientSize.Width - 84) / 2, 44),
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.Transparent
            };
            // Clipping the picture to an 84 by 84 ellipse shows the logo as a circle.
            using (GraphicsPath badge = new GraphicsPath())
            {
                badge.AddEllipse(0, 0, 84, 84);
                _logo.Region = new Region(badge);
            }

            _headline = new Label
            {
                Text = "Sign in to Snout", AutoSize = false, TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Segoe UI Semibold", 22f, FontStyle.Bold),
                ForeColor = Ui.Text, BackColor = Color.Transparent,
                Location = new Point(0, 146), Size = new Size(ClientSize.Width, 40)
            };
            _subtitle = new Label
            {
                Text = "Your server. Your messages.", AutoSize = false, TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Segoe UI", 10.5f),
                ForeColor = Ui.SubText, BackColor = Color.Transparent,
                Location = new Point(0, 188), Size = new Size(ClientSize.Width, 24)
            };

            _displayLabel = MakeLabel("Display name");
            _display = MakeField("How people see you");
            _usernameLabel = MakeLabel("Username");
            _username = MakeField("lowercase, no spaces");
            _passwordLabel = MakeLabel("Password");
            _password = MakeField("Your password");
            _password.Input.UseSystemPasswordChar = true;

            _message = new Label
            {
                AutoSize = false, Text = string.Empty, TextAlign = ContentAlignment.MiddleCenter,
                Font = Ui.BodySmall, ForeColor = Ui.SubText, BackColor = Color.Transparent,
                Location = new Point(54, 468), Size = new Size(CardWidth, 22)
            };

            _primary = new Button
            {
                Text = "Sign in", FlatStyle = FlatStyle.Flat, BackColor = Ui.Accent,
                ForeColor = Ui.Ink, Font = new Font("Segoe UI Semibold", 11f, FontStyle.Bold),
                Size = new Size(CardWidth, 54), Location = new Point(54, 498),
                Cursor = Cursors.Hand, TabStop = true
            };
            _primary.FlatAppearance.BorderSize = 0;
            _primary.FlatAppearance.MouseOverBackColor = Color.FromArgb(99, 150, 200);
            _primary.FlatAppearance.MouseDownBackColor = Color.FromArgb(70, 122, 174);
            // A Region is a fixed shape, so the button is clipped again whenever its size changes.
            _primary.Resize += (s, e) => RoundControl(_primary, 14);
            _primary.Click += OnSubmit;
            AcceptButton = _primary;

            _switch = new LinkLabel
            {
                Text = "Create an account", AutoSize = false, TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Segoe UI", 10f), LinkColor = Ui.Accent,
                ActiveLinkColor = Color.FromArgb(127, 179, 224), VisitedLinkColor = Ui.Accent,
                BackColor = Color.Transparent, Location = new Point(54, 564), Size = new Size(CardWidth, 24),
                LinkBehavior = LinkBehavior.HoverUnderline
            };
            _switch.LinkClicked += (s, e) => SetMode(!_register);

            _footer = new Label
            {
                Text = "Snout Desktop 1.3.1", AutoSize = false, TextAlign = ContentAlignment.MiddleCenter,
                Font = Ui.Small, ForeColor = Ui.SubText, BackColor = Color.Transparent,
                Location = new Point(0, 588), Size = new Size(ClientSize.Width, 20)
            };

            Controls.AddRange(new Control[] { _logo, _headline, _subtitle, _displayLabel, _display, _usernameLabel, _username, _passwordLabel, _password, _message, _primary, _switch, _footer, close });
            RoundControl(_primary, 14);
            MakeDraggable(this);
            MakeDraggable(_logo);
            MakeDraggable(_headline);
            MakeDraggable(_subtitle);
            MakeDraggable(_footer);

            KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) { DialogResult = DialogResult.Cancel; Close(); } };
            Paint += (s, e) =>
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                using (Pen border = new Pen(Ui.Line, 1f))
                {
                    // The right and bottom edges are at Width - 1 and Height - 1 so the one-pixel
                    // border lands inside the client area.
                    e.Graphics.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
                }
            };
            // Runs after the handle exists, so SetMode can recenter the window. Focus goes to the
            // username field, and the server check starts without blocking the UI.
            Shown += (s, e) => { SetMode(false); _username.Input.Focus(); CheckServer(); };
        }

        // The small label that sits right above a field.
        private Label MakeLabel(string text)
        {
            return new Label
            {
                Text = text, AutoSize = true, Font = Ui.Small,
                ForeColor = Ui.SubText, BackColor = Color.Transparent,
                Location = new Point(56, FieldsTop)
            };
        }

        // A rounded input with its own border.
        private FieldBox MakeField(string placeholder)
        {
            FieldBox f = new FieldBox(placeholder, multiline: false) { Radius = 14, Bordered = true, Height = FieldHeight };
            // Provisional bounds; PlaceField moves every field before the form is first shown.
            f.SetBounds(54, 264, CardWidth, FieldHeight);
            return f;
        }

        // Clip a control to a rounded rectangle so the button keeps clean rounded corners.
        private static void RoundControl(Control control, int radius)
        {
            // A zero or negative size would give an empty path, so such controls are left
            // unclipped.
            if (control == null || control.Width <= 0 || control.Height <= 0) return;
            using (GraphicsPath path = Ui.Round(new Rectangle(0, 0, control.Width, control.Height), radius))
            {
                control.Region = new Region(path);
            }
        }

        /// <summary>
        /// Switches the card's texts, shows the display name field only when registering, then
        /// restacks the fields and resizes the window to fit.
        /// </summary>
        private void SetMode(bool register)
        {
            _register = register;
            _display.Visible = register;
            _displayLabel.Visible = register;

            _headline.Text = register ? "Create your account" : "Sign in to Snout";
            _subtitle.Text = register ? "Pick a name and a password for this server." : "Your server. Your messages.";
            _primary.Text = register ? "Create account" : "Sign in";
            _switch.Text = register ? "I already have an account" : "Create an account";

            // Stack the fields by hand, top to bottom with spacing between them.
            int top = FieldsTop;
            PlaceField(_usernameLabel, _username, ref top);
            PlaceField(_passwordLabel, _password, ref top);
            // The display name row goes below the password row. Sign in: username 246, password
            // 320, top ends at 394. Register adds display name at 394, so top ends at 468.
            if (register) { PlaceField(_displayLabel, _display, ref top); }

            // With top 394 for sign in, the message is at 396, the button at 426, the switch link
            // at 492 and the footer at 516, for a height of 546. Register gives 470, 500, 566, 590
            // and 620.
            int messageTop = top + 2;
            int primaryTop = messageTop + 30;
            _message.Location = new Point(54, messageTop);
            _primary.Location = new Point(54, primaryTop);
            _switch.Location = new Point(54, primaryTop + 66);

            int footerTop = primaryTop + 90;
            _footer.Location = new Point(0, footerTop);

            int height = footerTop + 30;
            ClientSize = new Size(456, height);
            Height = height;
            RoundControl(_primary, 14);
            // The height changed, so the window is centered again. The handle check keeps a call
            // made before the window exists from doing so.
            if (IsHandleCreated) CenterToScreen();
        }

        // Position a field's label above its rounded box and advance to the next row.
        private static void PlaceField(Label label, FieldBox field, ref int top)
        {
            label.Location = new Point(56, top);
            field.SetBounds(54, top + FieldGap, CardWidth, FieldHeight);
            top += FieldStep;
        }

        /// <summary>
        /// The URL is read on the UI thread and then handed to the worker. Any exception from the
        /// constructor or Ping counts as unreachable, and only the status text changes.
        /// </summary>
        private void CheckServer()
        {
            string server = _settings.ServerUrl;
            ThreadPool.QueueUserWorkItem(delegate
            {
                string failure = null;
                try
                {
                    SnoutApi api = new SnoutApi(server);
                    api.Ping();
                }
                catch (Exception ex)
                {
                    failure = ex.Message;
                }

                try
                {
                    // The result must be applied on the UI thread. The empty catch covers the
                    // form's handle being gone before the worker finishes, and IsDisposed covers
                    // closing after the call was queued.
                    BeginInvoke((Action)delegate
                    {
                        if (IsDisposed) return;
                        if (failure == null) Hint("Server is reachable.", Ui.Online);
                        else Hint("Snout server is currently unavailable.", Ui.Muted);
                    });
                }
                catch { }
            });
        }

        private void OnSubmit(object sender, EventArgs e)
        {
            if (_busy) return;
            string server = _settings.ServerUrl;
            // The username is trimmed and the password is not, so "  ab " becomes "ab" with length
            // 2 and is rejected, while spaces in a password are kept.
            string username = _username.Value.Trim();
            string password = _password.Value;
            string display = _display.Value.Trim();

            if (username.Length < 3) { Hint("A username needs at least 3 characters.", Ui.Danger); _username.Input.Focus(); return; }
            // Registering needs at least 10 password characters; signing in needs only a non-empty
            // password.
            if (password.Length < (_register ? 10 : 1)) { Hint(_register ? "Use at least 10 characters for your password." : "Enter your password.", Ui.Danger); _password.Input.Focus(); return; }

            // The mode is copied before the worker starts so that the request matches the mode at
            // the moment of submission.
            bool register = _register;
            SetBusy(true, register ? "Creating your account..." : "Signing in...");
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    SnoutApi api = new SnoutApi(server);
                    AuthResult result = register
                        ? api.Register(username, display.Length == 0 ? username : display, password)
                        : api.Login(username, password);
                    // Complete receives the server string reported by the api object, and that
                    // value is what gets saved.
                    BeginInvoke((Action)delegate { Complete(api.Server, result); });
                }
                catch (Exception ex)
                {
                    // Any failure in the request clears the busy state and shows the exception
                    // text. The catch around it handles a form that is already gone.
                    try { BeginInvoke((Action)delegate { SetBusy(false, null); Hint(ex.Message, Ui.Danger); }); }
                    catch { }
                }
            });
        }

        private void Complete(string server, AuthResult result)
        {
            // A reply without a user or a token is treated as a failure, and the form stays open
            // for another attempt.
            if (result == null || result.User == null || string.IsNullOrEmpty(result.Token))
            {
                SetBusy(false, null);
                Hint("The server sent an unexpected answer.", Ui.Danger);
                return;
            }

            ChosenServer = server;
            Auth = result;
            _settings.ServerUrl = server;
            _settings.Token = result.Token;
            _settings.UserId = result.User.Id;
            _settings.Username = result.User.Username;
            _settings.DisplayName = result.User.DisplayName;
            // The settings object is updated in place and then saved, so the caller's AppSettings
            // instance holds the new session as well.
            SettingsStore.Save(_settings);

            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// When leaving the busy state, the button text is restored from the current mode. A null
        /// text leaves the status line as it is.
        /// </summary>
        private void SetBusy(bool busy, string text)
        {
            _busy = busy;
            _primary.Enabled = !busy;
            _primary.Text = busy ? "Please wait..." : (_register ? "Create account" : "Sign in");
            _primary.BackColor = busy ? Ui.Card : Ui.Accent;
            _primary.ForeColor = busy ? Ui.Muted : Ui.Ink;
            if (text != null) Hint(text, Ui.Muted);
            UseWaitCursor = busy;
        }

        /// <summary>
        /// A single status line is shared by the reachability check, validation errors, progress
        /// text and request failures, so each call replaces the previous message.
        /// </summary>
        private void Hint(string text, Color color)
        {
            _message.Text = text;
            _message.ForeColor = color;
        }

        /// <summary>
        /// Handles only left-button presses. It releases mouse capture and then sends a message to
        /// the form's own window handle. It is attached to the form, the logo and the text labels,
        /// so fields and buttons keep their normal clicks.
        /// </summary>
        private void MakeDraggable(Control control)
        {
            control.MouseDown += (s, e) =>
            {
                if (e.Button == MouseButtons.Left)
                {
                    Native.ReleaseCapture();
                    Native.SendMessage(Handle, 0xA1, (IntPtr)2, IntPtr.Zero);
                }
            };
        }

        /// <summary>
        /// The base call comes first, and SetRoundCorners runs only here because it needs the
        /// window handle.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            Native.SetRoundCorners(Handle);
        }

        private static Icon LoadAppIcon()
        {
            try
            {
                // Any failure or a null icon falls back to the generic application icon.
                Icon icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
                if (icon != null) return icon;
            }
            catch { }
            return SystemIcons.Application;
        }
    }
}
