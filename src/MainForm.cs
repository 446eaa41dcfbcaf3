/*
 * Runs the main messenger window: a chat list on the left and the open conversation on the right,
 * with its own title buttons, drag surfaces, edge resizing and a tray icon. Start-up reads the
 * account, a sync cursor and the chats on a pool thread, then starts a background thread that asks
 * the server for changes every 1400 ms and checks for ringing calls. Every server call runs off
 * the UI thread and posts its result back through SafeInvoke. Generation counters and captured
 * chat ids make late replies for a chat list or a chat that is no longer current get dropped.
 * Closing either hides to the tray or saves the window bounds and disposes the tray.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Snout
{
    /// Snout's messenger window: a sidebar of chats beside a conversation.
    internal sealed class MainForm : Form
    {
        /// <summary>
        /// Id of the global show/hide hotkey. It is registered when the handle is created, matched
        /// against the hotkey message's wParam in WndProc, and unregistered in OnFormClosing.
        /// </summary>
        private const int HotkeyShow = 0xA001;

        private readonly AppSettings _settings;
        private readonly SnoutApi _api;
        /// <summary>
        /// The full, unfiltered chat list from the latest server reply. RefreshChatList filters it
        /// for display, FindChat searches it, and ApplyChats replaces its contents.
        /// </summary>
        private readonly List<ChatDto> _chats = new List<ChatDto>();
        private readonly ToolTip _tooltip = new ToolTip();

        private Panel _listPanel;
        private Panel _listHeader;
        private ChatList _chatList;
        private FieldBox _search;
        private Label _emptyList;
        private AvatarControl _accountAvatar;
        private Label _accountName;
        private Label _accountHandle;
        private readonly ChatPanel _chatPanel;
        private readonly GlyphButton _maxButton;
        private readonly Panel _chatHost;
        private NavigationDrawer _drawer;
        /// <summary>
        /// Non-null while a call window is open; its FormClosed handler sets it back to null. While
        /// set, StartCall only activates that window and incoming calls are not shown.
        /// </summary>
        private CallForm _callWindow;
        /// <summary>
        /// Set while a start-call request is in flight, so a second click cannot send another one;
        /// it is reset on both the success and the failure path.
        /// </summary>
        private bool _startingCall;
        /// <summary>
        /// Ids of ringing calls already handled. HashSet.Add returns false for an id already
        /// present, so a call that the poller reports on every cycle opens a window only once.
        /// </summary>
        private readonly HashSet<string> _seenCalls = new HashSet<string>();

        private NotifyIcon _tray;
        private UserDto _me;
        /// <summary>
        /// The chat shown in the panel. _loadedChatId is the chat whose history was last requested;
        /// SelectChat reloads messages only when the two differ.
        /// </summary>
        private string _activeChatId;
        private string _loadedChatId;
        /// <summary>
        /// Sync cursor passed to Sync. ApplyInitial sets it on the UI thread before the poller
        /// starts; after that only the poller thread moves it forward.
        /// </summary>
        private long _syncSeq;
        private Thread _poller;
        /// <summary>
        /// Read by the poller thread and cleared on the UI thread by SignOut and OnFormClosing;
        /// volatile so the loop sees the change on its next check.
        /// </summary>
        private volatile bool _polling;
        private bool _exiting;
        private bool _signOut;
        /// <summary>
        /// Written by both threads: the poller flips it on transitions, and SetOnline sets it again
        /// on the UI thread.
        /// </summary>
        private bool _online;
        /// <summary>
        /// Bumped by each LoadMessages. Replies for history and older pages compare against it and
        /// are ignored once a newer load has started.
        /// </summary>
        private int _messageGeneration;
        /// <summary>
        /// Bumped by each ReloadChatsAsync; only the reply carrying the latest value is applied.
        /// </summary>
        private int _chatGeneration;
        /// <summary>
        /// Starts at MinValue so the first notification is never held back by the four-second
        /// throttle in Notify.
        /// </summary>
        private DateTime _lastBalloon = DateTime.MinValue;
        /// <summary>
        /// Seq of the oldest message loaded in the open chat; LoadOlder asks for messages before
        /// it. Zero means nothing is loaded and blocks LoadOlder.
        /// </summary>
        private long _oldestMessageSeq;
        private bool _hasMoreMessages;
        private bool _loadingOlder;
        /// <summary>
        /// True while the first page of a chat is in flight. Live messages for that chat are then
        /// held in _pendingHistory and appended after SetMessages, so the history reply cannot wipe
        /// them.
        /// </summary>
        private bool _loadingHistory;
        private readonly List<MessageDto> _pendingHistory = new List<MessageDto>();
        /// <summary>
        /// Non-null only while the message search dialog is open, so ApplySync can forward each
        /// change to it.
        /// </summary>
        private MessageSearchForm _messageSearch;

        /// <summary>
        /// Builds the window: sets up the borderless look, wires every ChatPanel request to a
        /// handler here, builds the list column, then hooks the lifecycle events. Server work
        /// begins later, in OnShown.
        /// </summary>
        public MainForm(AppSettings settings, SnoutApi api)
        {
            _settings = settings;
            _api = api;

            Text = "Snout";
            // With no system frame, the window supplies its own close, maximize and minimize
            // buttons (AddWindowButtons), drag surfaces (MakeDraggable) and resize edges
            // (WndProc).
            FormBorderStyle = FormBorderStyle.None;
            BackColor = Ui.Canvas;
            ForeColor = Ui.Text;
            Font = Ui.Body;
            // Matches the 940 by 620 floor that RestoreWindowBounds applies to saved sizes.
            MinimumSize = new Size(940, 620);
            // The 5 px margin keeps the docked panels off the edges, so the edge hit test in
            // WndProc gets the mouse there; a maximized window drops it with its resize edges.
            Padding = new Padding(5);
            DoubleBuffered = true;
            KeyPreview = true;
            StartPosition = FormStartPosition.CenterScreen;
            Icon = LoadAppIcon();
            // When a saved position is usable, RestoreWindowBounds switches StartPosition to
            // Manual, overriding the centering set just above.
            RestoreWindowBounds();

            _listPanel = new Panel { Dock = DockStyle.Left, Width = 420, BackColor = Ui.Panel };
            _chatHost = new Panel { Dock = DockStyle.Fill, BackColor = Ui.Canvas };
            _chatPanel = new ChatPanel();
            _chatPanel.SendRequested += OnSendRequested;
            _chatPanel.CallRequested += StartCall;
            _chatPanel.ConfigureMedia(api);
            _chatPanel.MediaRequested += ShowMediaPicker;
            _chatPanel.SearchRequested += SearchChat;
            _chatPanel.OlderRequested += LoadOlder;
            _chatPanel.EditSubmitted += EditMessage;
            _chatPanel.DeleteRequested += DeleteMessage;
            _chatHost.Controls.Add(_chatPanel);
            BuildListPanel(out _listHeader);
            // The fill host is added before the left-docked list, so it sits at the front of the
            // z-order. WinForms lays docked controls out from the back, so the list takes its
            // width first and the host fills what is left.
            Controls.Add(_chatHost);
            Controls.Add(_listPanel);

            // The maximize button is kept so the Resize handler can swap its glyph between the
            // maximize and restore forms.
            _maxButton = AddWindowButtons(_chatPanel.WindowTools);
            // The list header and every part of the chat header act as a title bar for dragging
            // and double-click maximize.
            MakeDraggable(_listHeader);
            MakeDraggable(_chatPanel.HeaderSurface);
            MakeDraggable(_chatPanel.HeaderTitle);
            MakeDraggable(_chatPanel.HeaderSubtitle);
            MakeDraggable(_chatPanel.HeaderAvatar);

            Shown += OnShown;
            FormClosing += OnFormClosing;
            // Completes the read-marking that ApplySync holds back while the window is unfocused:
            // on regaining focus, the open chat is marked read if it still has unread messages.
            Activated += delegate
            {
                ChatDto open = FindChat(_activeChatId);
                if (open != null && open.Unread > 0) MarkReadAsync(open.Id);
            };
            // On every size or state change, closes any open drawer, recomputes the list width,
            // and keeps the padding, button glyph and maximized bounds in step with the maximized
            // state.
            Resize += delegate
            {
                CloseDrawer();
                Padding = new Padding(WindowState == FormWindowState.Maximized ? 0 : 5);
                UpdateColumns();
                if (_maxButton != null)
                {
                    _maxButton.SetGlyph(WindowState == FormWindowState.Maximized ? "\uE923" : "\uE922");
                }
                if (WindowState == FormWindowState.Maximized)
                {
                    // Limits a maximized borderless window to the working area of the screen it is
                    // on, so it does not cover the taskbar.
                    MaximizedBounds = Screen.FromControl(this).WorkingArea;
                }
            };
        }

        /// <summary>
        /// Sets the list column to 5/14 of the client width, kept between Ui.Scale(280) and
        /// Ui.Scale(540). For example, with Ui.Scale returning its input, a width of 1120 gives
        /// 400; 1600 gives 571, which is cut to 540; 700 gives 250, which is raised to 280.
        /// </summary>
        private void UpdateColumns()
        {
            if (_listPanel == null) return;
            int w = ClientSize.Width;
            int listW = (int)Math.Round(w * 0.35714285714285715);
            listW = Math.Max(Ui.Scale(280), Math.Min(Ui.Scale(540), listW));
            if (_listPanel.Width != listW) _listPanel.Width = listW;
        }

        public bool SignOutRequested { get { return _signOut; } }

        /// <summary>
        /// Applies the saved size, never below 940 by 620. int.MinValue in either coordinate means
        /// no saved position, so only the size is set and the window centers itself. A saved
        /// rectangle that misses the working area of its nearest screen also keeps only the size.
        /// </summary>
        private void RestoreWindowBounds()
        {
            int width = Math.Max(940, _settings.WindowWidth);
            int height = Math.Max(620, _settings.WindowHeight);
            if (_settings.WindowX == int.MinValue || _settings.WindowY == int.MinValue)
            {
                Size = new Size(width, height);
                return;
            }
            Rectangle bounds = new Rectangle(_settings.WindowX, _settings.WindowY, width, height);
            Rectangle area = Screen.FromRectangle(bounds).WorkingArea;
            if (!area.IntersectsWith(bounds))
            {
                Size = new Size(width, height);
                return;
            }
            // Shrinks the rectangle to fit the working area, then moves it inside. Example: an
            // area of 0,0 to 1920x1040 and a saved X of 1800 with width 1000 gives X = max(0,
            // min(1800, 920)) = 920.
            bounds.Width = Math.Min(bounds.Width, area.Width);
            bounds.Height = Math.Min(bounds.Height, area.Height);
            bounds.X = Math.Max(area.Left, Math.Min(bounds.X, area.Right - bounds.Width));
            bounds.Y = Math.Max(area.Top, Math.Min(bounds.Y, area.Bottom - bounds.Height));
            StartPosition = FormStartPosition.Manual;
            Bounds = bounds;
        }

        /// <summary>
        /// Builds the left column: a header with the menu button, chat filter and new-chat button,
        /// the chat list below it, a centered empty-list label, and a footer showing the account
        /// and a sign-out button.
        /// </summary>
        private void BuildListPanel(out Panel header)
        {
            header = new Panel { Dock = DockStyle.Top, Height = Ui.Scale(56), BackColor = Ui.Panel };

            GlyphButton menu = new GlyphButton("\uE700") { Size = new Size(Ui.Scale(40), Ui.Scale(40)), GlyphSize = 13f, Location = new Point(Ui.Scale(4), Ui.Scale(8)), Radius = Ui.Scale(20) };
            _tooltip.SetToolTip(menu, "Menu");
            menu.Click += delegate { ShowMainMenu(menu); };

            GlyphButton newChat = new GlyphButton("\uE70F") { Size = new Size(Ui.Scale(40), Ui.Scale(40)), GlyphSize = 12.5f, Radius = Ui.Scale(20) };
            _tooltip.SetToolTip(newChat, "New chat  (Ctrl+N)");
            newChat.Click += delegate { OnNewChat(null, EventArgs.Empty); };

            _search = new FieldBox("Search", false)
            {
                Radius = Ui.Scale(18),
                Bordered = false,
                Height = Ui.Scale(38),
                LeadGlyph = "\uE721",
            };
            // Each keystroke in the filter rebuilds the visible list from _chats.
            _search.Input.TextChanged += delegate { RefreshChatList(); };
            // Down arrow in the filter moves focus onto the first listed chat, so the keyboard can
            // go straight from filtering to choosing.
            _search.Input.KeyDown += delegate(object sender, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Down && _chatList.Count > 0)
                {
                    _chatList.SelectFirst();
                    _chatList.Focus();
                }
            };

            header.Controls.Add(menu);
            header.Controls.Add(_search);
            header.Controls.Add(newChat);
            // C# does not allow an out parameter inside an anonymous method, so the header is
            // copied to a local that the Resize handler can capture.
            Panel surface = header;
            header.Resize += delegate
            {
                // The filter fills the gap between the menu button (50 scaled px) and the new-chat
                // button (54), and never gets narrower than 80.
                _search.SetBounds(Ui.Scale(50), Ui.Scale(9), Math.Max(Ui.Scale(80), surface.Width - Ui.Scale(50) - Ui.Scale(54)), Ui.Scale(38));
                newChat.Location = new Point(surface.Width - Ui.Scale(48), Ui.Scale(8));
            };

            // Placed by hand between the 56 px header and the 62 px footer; the list panel's
            // Resize handler keeps its height in step with those two bands.
            _chatList = new ChatList
            {
                Location = new Point(0, Ui.Scale(56)),
                Size = new Size(_listPanel.Width, _listPanel.Height - Ui.Scale(56) - Ui.Scale(62)),
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
            };
            _chatList.SelectionChanged += OnChatSelected;

            // Shown by RefreshChatList whenever the filtered list is empty, whether there are no
            // chats at all or the filter matches none.
            _emptyList = new Label
            {
                Text = "No chats yet.\nStart one with the pencil button.",
                AutoSize = false,
                Size = new Size(_listPanel.Width - Ui.Scale(60), Ui.Scale(70)),
                Location = new Point(Ui.Scale(30), Ui.Scale(110)),
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = Ui.SubText,
                Font = Ui.BodySmall,
                BackColor = Color.Transparent,
                Visible = false,
            };

            // Account footer: who you are + sign out.
            Panel footer = new Panel { Dock = DockStyle.Bottom, Width = _listPanel.Width, Height = Ui.Scale(62), BackColor = Ui.Panel };
            // Draws a one-pixel separator along the footer's top edge.
            footer.Paint += delegate(object sender, PaintEventArgs e)
            {
                using (Pen pen = new Pen(Ui.Line, 1f))
                {
                    e.Graphics.DrawLine(pen, 0, 0, footer.Width, 0);
                }
            };

            _accountAvatar = new AvatarControl { Size = new Size(Ui.Scale(42), Ui.Scale(42)), Location = new Point(Ui.Scale(10), Ui.Scale(10)), Cursor = Cursors.Hand };
            _accountAvatar.Click += delegate { ShowAccountMenu(_accountAvatar); };

            _accountName = new Label { AutoSize = false, Text = "You", Font = Ui.HeaderName, ForeColor = Ui.Text, BackColor = Color.Transparent,
                Location = new Point(Ui.Scale(62), Ui.Scale(13)), Size = new Size(Ui.Scale(200), Ui.Scale(18)), AutoEllipsis = true };
            _accountHandle = new Label { AutoSize = false, Text = "@you", Font = Ui.Small, ForeColor = Ui.SubText, BackColor = Color.Transparent,
                Location = new Point(Ui.Scale(62), Ui.Scale(32)), Size = new Size(Ui.Scale(200), Ui.Scale(16)), AutoEllipsis = true };

            GlyphButton signOut = new GlyphButton("\uE7E8") { Size = new Size(Ui.Scale(40), Ui.Scale(40)), GlyphSize = 11f,
                Location = new Point(_listPanel.Width - Ui.Scale(48), Ui.Scale(11)), Anchor = AnchorStyles.Top | AnchorStyles.Right, Radius = Ui.Scale(18) };
            _tooltip.SetToolTip(signOut, "Sign out");
            signOut.Click += delegate { ConfirmSignOut(); };

            footer.Controls.Add(_accountAvatar);
            footer.Controls.Add(_accountName);
            footer.Controls.Add(_accountHandle);
            footer.Controls.Add(signOut);

            // The header and footer are docked top and bottom, while the chat list and empty label
            // are positioned absolutely in the space between them.
            _listPanel.Controls.Add(header);
            _listPanel.Controls.Add(_emptyList);
            _listPanel.Controls.Add(_chatList);
            _listPanel.Controls.Add(footer);
            _listPanel.Resize += delegate
            {
                _chatList.Height = _listPanel.Height - _chatList.Top - Ui.Scale(62);
                _emptyList.Width = _listPanel.Width - Ui.Scale(60);
            };
        }

        /// <summary>
        /// Adds close, maximize and minimize buttons to the given host and returns the maximize
        /// button for later glyph updates. Close goes through OnFormClosing, so with close-to-tray
        /// enabled it only hides the window.
        /// </summary>
        private GlyphButton AddWindowButtons(Control host)
        {
            GlyphButton close = new GlyphButton("\uE8BB") { Size = new Size(Ui.Scale(46), Ui.Scale(32)), GlyphSize = 10f, IsClose = true, Radius = 0 };
            close.Click += delegate { Close(); };
            GlyphButton max = new GlyphButton("\uE922") { Size = new Size(Ui.Scale(46), Ui.Scale(32)), GlyphSize = 10f, Radius = 0 };
            max.Click += delegate { ToggleMaximize(); };
            GlyphButton min = new GlyphButton("\uE921") { Size = new Size(Ui.Scale(46), Ui.Scale(32)), GlyphSize = 10f, Radius = 0 };
            min.Click += delegate { WindowState = FormWindowState.Minimized; };
            host.Controls.Add(close);
            host.Controls.Add(max);
            host.Controls.Add(min);
            return max;
        }

        /// <summary>
        /// A left press releases mouse capture and sends WM_NCLBUTTONDOWN with HTCAPTION, so
        /// Windows runs its own window-move loop as if the caption had been grabbed. A double-click
        /// toggles maximize, like a caption.
        /// </summary>
        private void MakeDraggable(Control control)
        {
            control.MouseDown += delegate(object sender, MouseEventArgs e)
            {
                if (e.Button == MouseButtons.Left)
                {
                    Native.ReleaseCapture();
                    Native.SendMessage(Handle, 0xA1, (IntPtr)0x2, IntPtr.Zero);
                }
            };
            control.MouseDoubleClick += delegate { ToggleMaximize(); };
        }

        /// <summary>
        /// Sets MaximizedBounds from the current screen before maximizing, so the result fits that
        /// screen's working area.
        /// </summary>
        private void ToggleMaximize()
        {
            if (WindowState == FormWindowState.Maximized)
            {
                WindowState = FormWindowState.Normal;
            }
            else
            {
                MaximizedBounds = Screen.FromControl(this).WorkingArea;
                WindowState = FormWindowState.Maximized;
            }
        }

        /// <summary>
        /// Runs once the window handle exists: rounds the corners, sets the process's taskbar app
        /// id, registers the hotkey on this handle, and builds the tray icon that OnShown and the
        /// notifications use.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            Native.SetRoundCorners(Handle);
            Native.SetCurrentProcessExplicitAppUserModelID("Snout.Messenger.1");
            // Ctrl+Alt+S, without auto-repeat.
            Native.RegisterHotKey(Handle, HotkeyShow, 0x4003, 0x53);
            BuildTray();
        }

        private void BuildTray()
        {
            // The tray icon reuses the form icon loaded in the constructor.
            _tray = new NotifyIcon { Icon = Icon, Text = "Snout", Visible = true };
            ContextMenuStrip menu = new DarkMenu();
            // Each tray command that opens a dialog first brings the window back with ShowSnout,
            // so the dialog has a visible owner.
            menu.Items.Add("Open Snout", null, delegate { ShowSnout(); });
            menu.Items.Add("New chat", null, delegate { ShowSnout(); OnNewChat(null, EventArgs.Empty); });
            menu.Items.Add("Settings", null, delegate { ShowSnout(); OnSettings(null, EventArgs.Empty); });
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Quit Snout", null, delegate { ExitApplication(); });
            _tray.ContextMenuStrip = menu;
            _tray.DoubleClick += delegate { ShowSnout(); };
        }

        /// <summary>
        /// Fills the account footer from cached settings so it is not blank while Me is loading,
        /// shows a one-time tray hint when close-to-tray is on (the flag is saved so it never
        /// repeats), and then starts loading.
        /// </summary>
        private void OnShown(object sender, EventArgs e)
        {
            UpdateColumns();
            MaximizedBounds = Screen.FromControl(this).WorkingArea;
            TopMost = _settings.AlwaysOnTop;
            _accountAvatar.PersonName = _settings.DisplayName ?? "You";
            _accountAvatar.PersonColor = Ui.ColorFor(_settings.Username ?? "you");
            _accountName.Text = _settings.DisplayName ?? "You";
            _accountHandle.Text = "@" + (_settings.Username ?? "you");
            if (!_settings.TrayTipShown && _settings.CloseToTray && _tray != null)
            {
                _tray.BalloonTipTitle = "Snout is running";
                _tray.BalloonTipText = "Closing the window keeps Snout in the tray. Ctrl+Alt+S summons it.";
                _tray.ShowBalloonTip(3500);
                _settings.TrayTipShown = true;
                SettingsStore.Save(_settings);
            }
            LoadInitial();
        }

        /// Reads `me` and the chat list once; sync handles everything after.
        private void LoadInitial()
        {
            // Runs off the UI thread. Only the Seq from Sync(long.MaxValue) is kept, so the poller
            // starts from the server's current point and existing history comes from LoadMessages.
            // Because the cursor is read before the chat list, a change between the two calls
            // shows up on the first poll. Any failure goes to HandleStartupFailure on the UI
            // thread.
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    UserDto me = _api.Me();
                    long seq = _api.Sync(long.MaxValue).Seq;
                    List<ChatDto> chats = _api.Chats();
                    SafeInvoke(delegate { ApplyInitial(me, chats, seq); });
                }
                catch (Exception ex)
                {
                    SafeInvoke(delegate { HandleStartupFailure(ex); });
                }
            });
        }

        /// <summary>
        /// Stores the cursor and account, caches the name and username in settings, fills the list,
        /// opens the first chat or the empty view, and only then starts the poller, so its first
        /// Sync uses the cursor set here.
        /// </summary>
        private void ApplyInitial(UserDto me, List<ChatDto> chats, long initialSeq)
        {
            _syncSeq = initialSeq;
            _me = me;
            _settings.DisplayName = me.DisplayName;
            _settings.Username = me.Username;
            SettingsStore.Save(_settings);
            _accountAvatar.PersonName = me.DisplayName;
            _accountAvatar.PersonColor = me.Color;
            _accountName.Text = me.DisplayName;
            _accountHandle.Text = "@" + me.Username;
            _chats.Clear();
            _chats.AddRange(chats);
            SetOnline(true);
            RefreshChatList();
            if (_chats.Count > 0)
            {
                SelectChat(_chats[0]);
            }
            else
            {
                _chatPanel.ShowEmpty();
            }
            StartPoller();
        }

        /// <summary>
        /// An authentication failure signs out, which clears the stored token and closes. Any other
        /// error offers Retry, which runs LoadInitial again, or Cancel, which exits fully without
        /// going to the tray.
        /// </summary>
        private void HandleStartupFailure(Exception error)
        {
            SnoutApiException apiError = error as SnoutApiException;
            if (apiError != null && apiError.IsAuthFailure)
            {
                SignOut();
                return;
            }
            DialogResult retry = MessageBox.Show(this,
                "Snout could not connect to the server.\n\n" + error.Message + "\n\nRetry?",
                "Snout", MessageBoxButtons.RetryCancel, MessageBoxIcon.Warning);
            if (retry == DialogResult.Retry)
            {
                LoadInitial();
            }
            else
            {
                ExitApplication();
            }
        }

        #region Sync

        /// <summary>
        /// A second call while the poller is running does nothing. The thread is a background
        /// thread, so it does not keep the process alive.
        /// </summary>
        private void StartPoller()
        {
            if (_polling) return;
            _polling = true;
            _poller = new Thread(PollLoop) { IsBackground = true, Name = "Snout sync" };
            _poller.Start();
        }

        /// <summary>
        /// Each pass syncs from the cursor, moves the cursor forward, posts any messages to the UI
        /// with the old cursor, marks the app online, and checks calls. The loop ends on an
        /// authentication failure, which signs out, or when _polling is cleared; it checks that
        /// flag only after the 1400 ms sleep.
        /// </summary>
        private void PollLoop()
        {
            while (_polling)
            {
                try
                {
                    long since = _syncSeq;
                    SyncResult result = _api.Sync(since);
                    // The cursor moves on this thread before the UI has applied the batch; the old
                    // value travels with the batch so ApplySync can tell new messages from changes
                    // to older ones.
                    _syncSeq = result.Seq;
                    List<MessageDto> messages = result.Messages;
                    if (messages.Count > 0)
                    {
                        SafeInvoke(delegate { ApplySync(messages, since); });
                    }
                    // Only a change of state is posted, so a long stretch of good polls does not
                    // flood the UI thread with SetOnline calls.
                    if (!_online)
                    {
                        _online = true;
                        SafeInvoke(delegate { SetOnline(true); });
                    }
                    // Has its own try, so a failed call check is only logged and does not mark the
                    // app offline.
                    try
                    {
                        List<CallDto> calls = _api.Calls();
                        SafeInvoke(delegate { CheckIncomingCalls(calls); });
                    }
                    catch (SnoutApiException error)
                    {
                        Log.Write("Call check failed: " + error.Message);
                    }
                }
                catch (SnoutApiException error)
                {
                    if (error.IsAuthFailure)
                    {
                        SafeInvoke(delegate { SignOut(); });
                        return;
                    }
                    // Offline is posted only on the first failure after being online; failures
                    // that follow stay quiet.
                    if (_online)
                    {
                        _online = false;
                        SafeInvoke(delegate { SetOnline(false); });
                    }
                }
                catch
                {
                    if (_online)
                    {
                        _online = false;
                        SafeInvoke(delegate { SetOnline(false); });
                    }
                }
                Thread.Sleep(1400);
            }
        }

        /// <summary>
        /// Does nothing until ApplyInitial has stored the account. Each message is passed to an
        /// open search dialog, applied to the open chat when it belongs there, and may raise a
        /// notification. Afterwards the chat list is refreshed, either directly or through a read
        /// mark.
        /// </summary>
        private void ApplySync(List<MessageDto> messages, long since)
        {
            if (_me == null) return;
            bool anyIncoming = false;
            foreach (MessageDto message in messages)
            {
                if (_messageSearch != null) _messageSearch.ApplyChange(message);
                bool mine = message.SenderId == _me.Id;
                if (message.ChatId == _activeChatId)
                {
                    ApplyCurrentMessage(message);
                }
                // Notifications and read-marking respond only to messages from others that are
                // newer than the previous sync point and not deleted. Edits and deletions of older
                // messages update the view silently. A message in the open chat is notified too
                // while the window has no focus (Notify checks that).
                if (!mine && message.Seq > since && !message.Deleted)
                {
                    anyIncoming = true;
                    Notify(message);
                }
            }
            if (messages.Count > 0)
            {
                // A read mark reloads the chat list itself once it is stored, so the open chat
                // shows no unread badge. Without focus the open chat stays unread until the
                // window is activated again.
                if (anyIncoming && _activeChatId != null && ContainsFocus)
                {
                    MarkReadAsync(_activeChatId);
                }
                else
                {
                    ReloadChatsAsync();
                }
            }
        }

        /// <summary>
        /// Skips the balloon when notifications are off, there is no tray, or the window has focus,
        /// and shows at most one every four seconds, so a burst keeps only its first message. Text
        /// over 90 characters is cut to 88 plus an ellipsis. Media-only messages show their media
        /// kind instead of text.
        /// </summary>
        private void Notify(MessageDto message)
        {
            if (!_settings.Notifications || _tray == null || ContainsFocus) return;
            if ((DateTime.Now - _lastBalloon).TotalSeconds < 4) return;
            string text = Ui.Preview(string.IsNullOrEmpty(message.Text) ? message.MediaKind : message.Text);
            if (text.Length > 90) text = text.Substring(0, 88) + "…";
            _tray.BalloonTipTitle = message.SenderName ?? "New message";
            _tray.BalloonTipText = text;
            _tray.ShowBalloonTip(3000);
            _lastBalloon = DateTime.Now;
        }

        /// <summary>
        /// Several reloads can overlap. Each one takes a new generation on the UI thread, and a
        /// reply is applied only if no later reload has started: if reloads 5 and 6 are in flight,
        /// reply 5 is dropped whenever it arrives. Errors are ignored and the list stays as it was.
        /// </summary>
        private void ReloadChatsAsync()
        {
            int generation = ++_chatGeneration;
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    List<ChatDto> chats = _api.Chats();
                    SafeInvoke(delegate
                    {
                        if (generation != _chatGeneration) return;
                        ApplyChats(chats);
                    });
                }
                catch
                {
                }
            });
        }

        /// <summary>
        /// Replaces the list and, if the open chat is still in it, refreshes the panel header from
        /// its new data.
        /// </summary>
        private void ApplyChats(List<ChatDto> chats)
        {
            _chats.Clear();
            _chats.AddRange(chats);
            RefreshChatList();
            ChatDto active = FindChat(_activeChatId);
            if (active != null)
            {
                _chatPanel.UpdateChatInfo(active);
            }
        }

        #endregion

        #region Chats

        /// <summary>
        /// Shows chats whose name or username contains the trimmed filter, ignoring case; a missing
        /// name counts as empty, and an empty filter shows every chat. The active id is passed so
        /// the list can mark it. The title and tray unread counts are recomputed from all chats,
        /// not only the visible ones.
        /// </summary>
        private void RefreshChatList()
        {
            if (_chatList == null) return;
            string filter = _search.Value.Trim();
            List<ChatDto> visible = new List<ChatDto>();
            foreach (ChatDto chat in _chats)
            {
                bool matches = filter.Length == 0
                    || (chat.PeerName ?? string.Empty).IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0
                    || (chat.PeerUsername ?? string.Empty).IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0;
                if (!matches) continue;
                visible.Add(chat);
            }
            _chatList.MyUserId = _me != null ? _me.Id : string.Empty;
            _chatList.SetChats(visible, _activeChatId);
            _emptyList.Visible = _chatList.Count == 0;
            UpdateUnreadSummary();
        }

        /// <summary>
        /// Returns without doing anything when the chosen chat is already active and already shown
        /// in the panel.
        /// </summary>
        private void OnChatSelected()
        {
            ChatDto chat = _chatList.SelectedChat;
            if (chat == null) return;
            if (chat.Id == _activeChatId && _chatPanel.ActiveChatId == chat.Id) return;
            SelectChat(chat);
        }

        /// <summary>
        /// Makes the chat active and shows it. The unread badge and title count are cleared right
        /// away, before the server confirms the read. History is requested only when this chat is
        /// not the one last loaded.
        /// </summary>
        private void SelectChat(ChatDto chat)
        {
            if (chat == null) return;
            _activeChatId = chat.Id;
            _chatPanel.ShowChat(chat);
            if (chat.Unread > 0)
            {
                chat.Unread = 0;
                UpdateUnreadSummary();
                _chatList.Invalidate();
            }
            MarkReadAsync(chat.Id);
            if (_loadedChatId != chat.Id)
            {
                _loadedChatId = chat.Id;
                LoadMessages(chat.Id);
            }
        }

        /// <summary>
        /// Starts a new generation, begins buffering live messages, resets the older-page state,
        /// and requests the newest 80 messages (before = 0). The reply is applied only if this is
        /// still the latest load and the chat is still open; then the buffered messages are
        /// appended after it.
        /// </summary>
        private void LoadMessages(string chatId)
        {
            int generation = ++_messageGeneration;
            _loadingHistory = true;
            _pendingHistory.Clear();
            _loadingOlder = false;
            _hasMoreMessages = false;
            _chatPanel.SetHistoryState(false, false);
            ThreadPool.QueueUserWorkItem(delegate(object state)
            {
                try
                {
                    MessageListResult result = _api.Messages(chatId, 0, 80);
                    SafeInvoke(delegate
                    {
                        if (generation != _messageGeneration || _activeChatId != chatId) return;
                        _chatPanel.SetMessages(result.Messages, _me != null ? _me.Id : string.Empty);
                        _loadingHistory = false;
                        foreach (MessageDto item in _pendingHistory) _chatPanel.AppendMessage(item);
                        _pendingHistory.Clear();
                        // The first message of the page is the oldest one. For example, a page of
                        // seq 421 to 500 stores 421, and LoadOlder then asks for messages before
                        // 421. An empty page stores 0, which turns off older loading.
                        _oldestMessageSeq = result.Messages.Count > 0 ? result.Messages[0].Seq : 0;
                        _hasMoreMessages = result.HasMore;
                        _chatPanel.SetHistoryState(_hasMoreMessages, false);
                        ReloadChatsAsync();
                    });
                }
                catch (Exception error)
                {
                    // On failure the panel is cleared rather than left showing the previous chat,
                    // buffered live messages are still shown, and the older-page state stays off.
                    SafeInvoke(delegate
                    {
                        if (_activeChatId == chatId && generation == _messageGeneration)
                        {
                            _chatPanel.SetMessages(new List<MessageDto>(), _me != null ? _me.Id : string.Empty);
                            _loadingHistory = false;
                            foreach (MessageDto item in _pendingHistory) _chatPanel.AppendMessage(item);
                            _pendingHistory.Clear();
                            Toast("Could not load messages: " + error.Message);
                        }
                    });
                }
            });
        }

        /// <summary>
        /// While the first page is loading, messages are held back so SetMessages cannot overwrite
        /// them; otherwise they go straight to the panel.
        /// </summary>
        private void ApplyCurrentMessage(MessageDto message)
        {
            if (_loadingHistory) _pendingHistory.Add(message); else _chatPanel.AppendMessage(message);
        }

        /// <summary>
        /// Fetches the 80 messages before the oldest loaded one. It refuses while any history load
        /// is running, when the server reported no more, or when nothing is loaded. It reads the
        /// current generation without bumping it, so opening another chat in the meantime makes the
        /// reply stale.
        /// </summary>
        private void LoadOlder()
        {
            if (_loadingHistory || _loadingOlder || !_hasMoreMessages || _oldestMessageSeq <= 0) return;
            string chatId = _activeChatId;
            int generation = _messageGeneration;
            long before = _oldestMessageSeq;
            _loadingOlder = true;
            _chatPanel.SetHistoryState(true, true);
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    MessageListResult result = _api.Messages(chatId, before, 80);
                    SafeInvoke(delegate
                    {
                        if (generation != _messageGeneration || chatId != _activeChatId) return;
                        _chatPanel.PrependMessages(result.Messages);
                        // An empty page leaves the oldest seq as it was; HasMore from the reply
                        // decides whether more can be asked for.
                        if (result.Messages.Count > 0) _oldestMessageSeq = result.Messages[0].Seq;
                        _hasMoreMessages = result.HasMore;
                        _loadingOlder = false;
                        _chatPanel.SetHistoryState(_hasMoreMessages, false);
                    });
                }
                catch (Exception error)
                {
                    SafeInvoke(delegate
                    {
                        // After a failure _hasMoreMessages is left as it was, so the user can try
                        // again.
                        if (generation != _messageGeneration || chatId != _activeChatId) return;
                        _loadingOlder = false;
                        _chatPanel.SetHistoryState(true, false);
                        Toast("Could not load earlier messages: " + error.Message);
                    });
                }
            });
        }

        /// <summary>
        /// Opens the search dialog modally for the open chat. Until it closes, _messageSearch
        /// points at it so sync changes reach its results; the finally block clears that even if
        /// the dialog throws. The picked message is edited, deleted with confirmation, or replied
        /// to; any other operation value is treated as a reply.
        /// </summary>
        private void SearchChat()
        {
            string chatId = _activeChatId;
            if (chatId == null) return;
            // Before Me has loaded, the user id cached in settings is used instead.
            using (MessageSearchForm form = new MessageSearchForm(_api, chatId, _me != null ? _me.Id : _settings.UserId))
            {
                _messageSearch = form;
                DialogResult result;
                try { result = form.ShowDialog(this); }
                finally { _messageSearch = null; }
                if (result != DialogResult.OK || form.Selected == null || chatId != _activeChatId) return;
                if (form.Operation == "edit") _chatPanel.BeginEdit(form.Selected);
                else if (form.Operation == "delete") DeleteMessage(form.Selected);
                else _chatPanel.ReplyTo(form.Selected);
            }
        }

        /// <summary>
        /// The generation from the panel is passed through unchanged and handed back to
        /// CompleteEdit.
        /// </summary>
        private void EditMessage(MessageDto message, string text, int generation)
        {
            ChangeMessage(message, "edit", text, generation);
        }

        private void DeleteMessage(MessageDto message)
        {
            // No is the default button, so pressing Enter does not delete.
            if (MessageBox.Show(this, "Delete this message for everyone?\nThis cannot be undone.", "Delete message",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            ChangeMessage(message, "delete", "");
        }

        /// <summary>
        /// Sends an edit or delete to the server on a pool thread. The updated message comes back
        /// and goes through ApplyCurrentMessage, so it is buffered during a history load. For
        /// edits, CompleteEdit is told whether it worked on both paths; a failed delete only shows
        /// a toast.
        /// </summary>
        private void ChangeMessage(MessageDto original, string action, string text, int editGeneration = 0)
        {
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    MessageDto result = _api.ChangeMessage(action, original.Id, text);
                    SafeInvoke(delegate
                    {
                        if (_activeChatId == result.ChatId) ApplyCurrentMessage(result);
                        if (action == "edit") _chatPanel.CompleteEdit(original.Id, editGeneration, true);
                        ReloadChatsAsync();
                    });
                }
                catch (Exception error)
                {
                    SafeInvoke(delegate
                    {
                        if (action == "edit") _chatPanel.CompleteEdit(original.Id, editGeneration, false);
                        Toast("Could not " + action + " message: " + error.Message);
                    });
                }
            });
        }

        /// <summary>
        /// Server errors are ignored; the chat list is reloaded either way, so the server's unread
        /// counts replace any local ones.
        /// </summary>
        private void MarkReadAsync(string chatId)
        {
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    _api.MarkRead(chatId);
                }
                catch
                {
                }
                SafeInvoke(delegate { ReloadChatsAsync(); });
            });
        }

        /// <summary>
        /// The chat id is taken when Send is pressed, so the reply is applied only if that chat is
        /// still open, and on failure the typed text is restored to that same chat.
        /// </summary>
        private void OnSendRequested(OutgoingMessage outgoing)
        {
            string chatId = _activeChatId;
            if (chatId == null) return;
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    MessageDto message = _api.Send(chatId, outgoing);
                    SafeInvoke(delegate
                    {
                        if (_activeChatId == chatId)
                        {
                            ApplyCurrentMessage(message);
                        }
                        ReloadChatsAsync();
                    });
                }
                catch (Exception error)
                {
                    SafeInvoke(delegate
                    {
                        _chatPanel.RestoreUnsent(chatId, outgoing.Text ?? "");
                        Toast("Message not sent. Your text was restored: " + error.Message);
                    });
                }
            });
        }

        /// <summary>
        /// No call is started without an open chat or for the chat whose peer username is snout. An
        /// open call window is brought forward instead of starting a second call.
        /// </summary>
        private void StartCall(bool video)
        {
            ChatDto chat = FindChat(_activeChatId);
            if (chat == null || chat.PeerUsername == "snout") return;
            if (_callWindow != null)
            {
                _callWindow.Activate();
                return;
            }
            if (_startingCall) return;
            _startingCall = true;
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    CallDto call = _api.CallAction("start", null, chat.PeerId, video, null);
                    SafeInvoke(delegate
                    {
                        _startingCall = false;
                        ShowCall(call);
                    });
                }
                catch (Exception error)
                {
                    SafeInvoke(delegate
                    {
                        _startingCall = false;
                        Toast("Could not call: " + error.Message);
                    });
                }
            });
        }

        /// <summary>
        /// Sends the chosen media only if the dialog ends with OK, something was chosen, and the
        /// same chat is still open; the picker is disposed when the block ends.
        /// </summary>
        private void ShowMediaPicker()
        {
            string chatId = _activeChatId;
            if (chatId == null) return;
            using (MediaPicker picker = new MediaPicker(_api))
            {
                if (picker.ShowDialog(this) == DialogResult.OK && picker.Selected != null && _activeChatId == chatId)
                    _chatPanel.SendMedia(picker.Selected.Id);
            }
        }

        /// <summary>
        /// Shows ringing calls where this account is the callee. The id goes into _seenCalls before
        /// the open-window check, so a call that rings while another call window is open is marked
        /// seen and is not shown later.
        /// </summary>
        private void CheckIncomingCalls(List<CallDto> calls)
        {
            if (_exiting || _me == null) return;
            foreach (CallDto call in calls)
            {
                if (call.CalleeId != _me.Id || call.Status != "ringing" || !_seenCalls.Add(call.Id)) continue;
                if (_callWindow != null) continue;
                System.Media.SystemSounds.Exclamation.Play();
                ShowSnout();
                ShowCall(call);
            }
        }

        /// <summary>
        /// Opens the call window owned by this form; its FormClosed handler clears _callWindow,
        /// which lets the next call start or be shown.
        /// </summary>
        private void ShowCall(CallDto call)
        {
            if (_exiting || IsDisposed) return;
            _callWindow = new CallForm(_api, _settings.UserId, call);
            _callWindow.FormClosed += delegate { _callWindow = null; };
            _callWindow.Show(this);
            _callWindow.Activate();
        }

        #endregion

        #region Actions

        /// <summary>
        /// Lets the user pick someone, then opens or creates the chat with them on the server off
        /// the UI thread and shows it; failures show a toast.
        /// </summary>
        private void OnNewChat(object sender, EventArgs e)
        {
            using (NewChatForm form = new NewChatForm(_api))
            {
                if (form.ShowDialog(this) != DialogResult.OK || form.Selected == null) return;
                UserDto user = form.Selected;
                ThreadPool.QueueUserWorkItem(delegate
                {
                    try
                    {
                        ChatDto chat = _api.OpenChat(user.Id);
                        SafeInvoke(delegate { OpenChat(chat); });
                    }
                    catch (Exception error)
                    {
                        SafeInvoke(delegate { Toast("Could not start that chat: " + error.Message); });
                    }
                });
            }
        }

        /// <summary>
        /// Adds a chat the list does not have yet at the top, makes it active, and reloads its
        /// history every time, unlike SelectChat. Clearing the filter makes sure the chat is
        /// visible in the list.
        /// </summary>
        private void OpenChat(ChatDto chat)
        {
            if (chat == null) return;
            bool known = FindChat(chat.Id) != null;
            if (!known)
            {
                _chats.Insert(0, chat);
            }
            // As in SelectChat, the unread count is cleared locally before the server confirms
            // the read.
            FindChat(chat.Id).Unread = 0;
            MarkReadAsync(chat.Id);
            _activeChatId = chat.Id;
            _loadedChatId = chat.Id;
            _chatPanel.ShowChat(chat);
            LoadMessages(chat.Id);
            _search.Value = string.Empty;
            RefreshChatList();
        }

        /// <summary>
        /// A linear search of _chats; a null id returns null.
        /// </summary>
        private ChatDto FindChat(string id)
        {
            if (id == null) return null;
            foreach (ChatDto chat in _chats)
            {
                if (chat.Id == id) return chat;
            }
            return null;
        }

        /// <summary>
        /// Adds up unread counts, counting negatives as zero. For example, chats with 2 and 3
        /// unread set the title to "Snout (5)" and the tray text to "Snout — 5 unread".
        /// </summary>
        private void UpdateUnreadSummary()
        {
            int unread = 0;
            foreach (ChatDto chat in _chats)
            {
                unread += Math.Max(0, chat.Unread);
            }
            Text = unread > 0 ? "Snout (" + unread + ")" : "Snout";
            if (_tray != null)
            {
                _tray.Text = unread > 0 ? "Snout — " + unread + " unread" : "Snout";
            }
        }

        private void SetOnline(bool online)
        {
            _online = online;
            if (_chatPanel != null)
            {
                _chatPanel.SetOnline(online);
            }
        }

        /// <summary>
        /// Toggles the drawer: a second press closes it. The drawer is a child control of this
        /// form, brought to the front. Each command closes it before acting, so dialogs do not open
        /// under it.
        /// </summary>
        private void ShowMainMenu(Control anchor)
        {
            if (_drawer != null)
            {
                CloseDrawer();
                return;
            }
            _drawer = new NavigationDrawer(this, _settings);
            _drawer.Command += delegate(string command)
            {
                CloseDrawer();
                if (command == "new-chat") OnNewChat(null, EventArgs.Empty);
                else if (command == "profile" || command == "settings") OnSettings(null, EventArgs.Empty);
                else if (command == "password") ChangePassword();
                else if (command == "about") ShowAbout();
                else if (command == "sign-out") ConfirmSignOut();
            };
            Controls.Add(_drawer);
            _drawer.BringToFront();
            _drawer.Focus();
        }

        /// <summary>
        /// The field is cleared before removal and disposal, so a nested call during removal finds
        /// nothing left to close.
        /// </summary>
        private void CloseDrawer()
        {
            if (_drawer == null) return;
            NavigationDrawer drawer = _drawer;
            _drawer = null;
            Controls.Remove(drawer);
            drawer.Dispose();
        }

        private void ShowAccountMenu(Control anchor)
        {
            ContextMenuStrip menu = new DarkMenu();
            // Disposed after the click on an item has run, so menus do not pile up.
            menu.Closed += delegate { SafeInvoke(menu.Dispose); };
            menu.Items.Add("Profile settings", null, delegate { OnSettings(null, EventArgs.Empty); });
            menu.Items.Add("Change password", null, delegate { ChangePassword(); });
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Sign out", null, delegate { ConfirmSignOut(); });
            // Opens just below the avatar, 4 px lower than its bottom edge.
            menu.Show(anchor, new Point(0, anchor.Height + 4));
        }

        private void ChangePassword()
        {
            using (ChangePasswordForm form = new ChangePasswordForm(_api))
            {
                form.ShowDialog(this);
            }
        }

        private void ConfirmSignOut()
        {
            DialogResult result = MessageBox.Show(this, "Sign out of @" + (_settings.Username ?? "your account") + "?",
                "Sign out", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (result == DialogResult.Yes)
            {
                SignOut();
            }
        }

        /// <summary>
        /// Runs only once. It closes any call window, marks the form as exiting so closing cannot
        /// turn into hiding, and stops the poller. The logout request goes out on a pool thread,
        /// while the stored token, user id, username and display name are cleared and saved right
        /// away. The caller reads SignOutRequested after the form closes.
        /// </summary>
        private void SignOut()
        {
            if (_signOut) return;
            _signOut = true;
            if (_callWindow != null) _callWindow.Close();
            _exiting = true;
            _polling = false;
            string token = _settings.Token;
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    if (!string.IsNullOrEmpty(token))
                    {
                        _api.Logout();
                    }
                }
                catch
                {
                }
            });
            _settings.Token = null;
            _settings.UserId = null;
            _settings.Username = null;
            _settings.DisplayName = null;
            SettingsStore.Save(_settings);
            Close();
        }

        /// <summary>
        /// The typed name is read before ApplyTo writes the settings. The accent is applied before
        /// ApplySettings repaints, so the new color shows at once.
        /// </summary>
        private void OnSettings(object sender, EventArgs e)
        {
            using (SettingsForm form = new SettingsForm(_settings))
            {
                if (form.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
                // The server is called only when the new name is non-empty and differs from the
                // current name.
                string newName = form.DisplayNameValue;
                form.ApplyTo(_settings);
                Ui.SetAccent(_settings.Accent);
                SettingsStore.Save(_settings);
                ApplySettings();
                if (!string.IsNullOrEmpty(newName) && newName != (_me != null ? _me.DisplayName : _settings.DisplayName))
                {
                    ApplyDisplayName(newName);
                }
            }
        }

        /// <summary>
        /// The name returned by the server is used everywhere: the cached account, settings,
        /// footer, the sender name shown in the panel, and the chat list after a reload.
        /// </summary>
        private void ApplyDisplayName(string displayName)
        {
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    UserDto updated = _api.UpdateProfile(displayName);
                    SafeInvoke(delegate
                    {
                        if (_me != null)
                        {
                            _me.DisplayName = updated.DisplayName;
                        }
                        _settings.DisplayName = updated.DisplayName;
                        SettingsStore.Save(_settings);
                        _accountName.Text = updated.DisplayName;
                        _accountAvatar.PersonName = updated.DisplayName;
                        _chatPanel.UpdateSenderName(updated.Id, updated.DisplayName);
                        ReloadChatsAsync();
                    });
                }
                catch (Exception error)
                {
                    SafeInvoke(delegate { Toast("Could not change your name: " + error.Message); });
                }
            });
        }

        /// <summary>
        /// Reapplies always-on-top and auto-start, then repaints the whole window so visual
        /// settings such as the accent take effect.
        /// </summary>
        private void ApplySettings()
        {
            TopMost = _settings.AlwaysOnTop;
            ApplyAutoStart();
            UpdateUnreadSummary();
            _chatPanel.Invalidate(true);
            _listPanel.Invalidate(true);
            Invalidate(true);
        }

        /// <summary>
        /// Adds or removes a value under the current user's Run key. The path is quoted so it works
        /// if it contains spaces. DeleteValue with false does not throw when the value is missing.
        /// A missing key or any error leaves startup unchanged; errors are only logged.
        /// </summary>
        private void ApplyAutoStart()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Run", true))
                {
                    if (key == null)
                    {
                        return;
                    }
                    if (_settings.AutoStart)
                    {
                        key.SetValue("Snout", "\"" + Application.ExecutablePath + "\"");
                    }
                    else
                    {
                        key.DeleteValue("Snout", false);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Write("Could not update the Windows startup entry.", ex);
            }
        }

        private void ShowAbout()
        {
            using (AboutForm form = new AboutForm())
            {
                form.ShowDialog(this);
            }
        }

        /// <summary>
        /// Messages go through the tray balloon; after the tray has been disposed on close, toasts
        /// are dropped.
        /// </summary>
        private void Toast(string text)
        {
            if (_tray != null)
            {
                _tray.BalloonTipTitle = "Snout";
                _tray.BalloonTipText = text;
                _tray.ShowBalloonTip(3000);
            }
        }

        #endregion

        #region Tray / lifecycle

        /// <summary>
        /// Shows the window again after Hide, restores it if minimized, and calls
        /// SetForegroundWindow as well as Activate to bring it in front of other programs when
        /// summoned from the tray, a call or the hotkey.
        /// </summary>
        private void ShowSnout()
        {
            Show();
            if (WindowState == FormWindowState.Minimized)
            {
                WindowState = FormWindowState.Normal;
            }
            Activate();
            Native.SetForegroundWindow(Handle);
        }

        private void ExitApplication()
        {
            _exiting = true;
            Close();
        }

        /// <summary>
        /// Closing by the user with close-to-tray on and a tray present only hides the window. Any
        /// other close stops the poller, releases the hotkey, saves the bounds and removes the tray
        /// icon.
        /// </summary>
        private void OnFormClosing(object sender, FormClosingEventArgs e)
        {
            if (!_exiting && _settings.CloseToTray && e.CloseReason == CloseReason.UserClosing && _tray != null)
            {
                e.Cancel = true;
                Hide();
                return;
            }
            _polling = false;
            Native.UnregisterHotKey(Handle, HotkeyShow);
            // When maximized or minimized, RestoreBounds holds the normal-state rectangle, so the
            // saved size is the one to restore to.
            Rectangle bounds = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
            _settings.WindowX = bounds.X;
            _settings.WindowY = bounds.Y;
            _settings.WindowWidth = bounds.Width;
            _settings.WindowHeight = bounds.Height;
            SettingsStore.Save(_settings);
            if (_tray != null)
            {
                // Hidden before disposal so the icon leaves the notification area right away.
                _tray.Visible = false;
                _tray.Dispose();
                _tray = null;
            }
        }

        /// <summary>
        /// Posts the action to the UI thread without waiting. It is dropped if the form is disposed
        /// or has no handle, and an exception from BeginInvoke, such as the handle going away
        /// between the check and the call, is swallowed. Every worker callback in this form goes
        /// through here.
        /// </summary>
        private void SafeInvoke(Action action)
        {
            if (action == null) return;
            try
            {
                if (IsDisposed || !IsHandleCreated) return;
                BeginInvoke(action);
            }
            catch
            {
            }
        }

        #endregion

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                // Asks Windows to draw a drop shadow around the borderless window.
                cp.ClassStyle |= 0x20000; // CS_DROPSHADOW
                return cp;
            }
        }

        /// <summary>
        /// For WM_NCHITTEST on a window that is not maximized, the default answer is computed
        /// first. When it is HTCLIENT, a 5 px band inside each client edge is turned into a resize
        /// hit code, with corners checked before sides. For example, client point (3, 400) gives
        /// HTLEFT, and (3, 2) gives HTTOPLEFT.
        /// </summary>
        protected override void WndProc(ref Message message)
        {
            if (message.Msg == 0x84 && WindowState != FormWindowState.Maximized)
            {
                base.WndProc(ref message);
                if (message.Result.ToInt32() == 0x1)
                {
                    long lParam = message.LParam.ToInt64();
                    // The cursor position is packed as two signed 16-bit screen coordinates; the
                    // short casts keep negative values correct on monitors left of or above the
                    // primary one.
                    int x = (short)(lParam & 0xFFFF);
                    int y = (short)((lParam >> 16) & 0xFFFF);
                    Point point = PointToClient(new Point(x, y));
                    bool left = point.X <= 5;
                    bool right = point.X >= ClientSize.Width - 5;
                    bool top = point.Y <= 5;
                    bool bottom = point.Y >= ClientSize.Height - 5;
                    int hit = 0x1;
                    if (top && left) hit = 0xD;
                    else if (top && right) hit = 0xE;
                    else if (bottom && left) hit = 0x10;
                    else if (bottom && right) hit = 0x11;
                    else if (left) hit = 0xA;
                    else if (right) hit = 0xB;
                    else if (top) hit = 0xC;
                    else if (bottom) hit = 0xF;
                    if (hit != 0x1)
                    {
                        message.Result = (IntPtr)hit;
                    }
                }
                return;
            }

            // The registered hotkey hides the window when it is visible, focused and not
            // minimized, and shows it in every other case.
            if (message.Msg == 0x0312 && message.WParam.ToInt32() == HotkeyShow)
            {
                if (Visible && ContainsFocus && WindowState != FormWindowState.Minimized)
                {
                    Hide();
                }
                else
                {
                    ShowSnout();
                }
                return;
            }

            base.WndProc(ref message);
        }

        /// <summary>
        /// Ctrl+F opens message search when a chat is open and otherwise focuses the chat filter.
        /// Ctrl+K always focuses the filter, and Ctrl+N starts a new chat. Each one closes the
        /// drawer first, and returning true stops the key from going any further.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message message, Keys keyData)
        {
            if (keyData == (Keys.Control | Keys.F))
            {
                if (_activeChatId != null)
                {
                    CloseDrawer();
                    SearchChat();
                    return true;
                }
                CloseDrawer();
                _search.Input.Focus();
                _search.Input.SelectAll();
                return true;
            }
            if (keyData == (Keys.Control | Keys.N))
            {
                CloseDrawer();
                OnNewChat(null, EventArgs.Empty);
                return true;
            }
            if (keyData == (Keys.Control | Keys.K))
            {
                CloseDrawer();
                _search.Input.Focus();
                _search.Input.SelectAll();
                return true;
            }
            return base.ProcessCmdKey(ref message, keyData);
        }

        /// The embedded taskbar/title/tray EXE icon.
        private static Icon LoadAppIcon()
        {
            // Uses the icon embedded in the running executable and falls back to the standard
            // application icon if it cannot be read.
            try
            {
                Icon own = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
                if (own != null)
                {
                    return own;
                }
            }
            catch
            {
            }
            return SystemIcons.Application;
        }
    }
}
