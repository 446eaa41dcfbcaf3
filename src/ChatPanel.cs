/*
 * Shows one conversation at a time: a header with the peer's avatar, name, status and tool
 * buttons, a message list, and a bottom composer whose rounded field grows with its text. ShowChat
 * and ShowEmpty switch between that view and a centred placeholder, saving composer text per chat
 * so it returns when the chat is reopened. Sending, editing, deleting, calling, searching and
 * paging history happen elsewhere: the panel raises events, and the host reports back through
 * CompleteEdit, SetMessages, SetHistoryState and similar methods. Reply and edit modes share one
 * bar above the composer, and SetReply cancels any edit first, so only one mode is active at a
 * time.
 */
namespace Snout
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Windows.Forms;

    /// <summary>Conversation view with message box styling.</summary>
    internal sealed class ChatPanel : UserControl
    {
        /// <summary>
        /// Layout metrics. The composer row height stays between RowMin and RowMax, and RowTop and
        /// RowBottom are the band's margins above and below the rounded field.
        /// </summary>
        static readonly int HeaderHeight = Ui.Scale(56);
        static readonly int RowMin = Ui.Scale(44);
        static readonly int RowMax = Ui.Scale(148);     // ~5 lines
        static readonly int RowTop = Ui.Scale(8);
        static readonly int RowBottom = Ui.Scale(12);
        /// <summary>
        /// FieldLeft is where the painted field starts. The text box sits FieldTextPad inside it on
        /// each side, and FieldGap separates the field, the emoji button and the send button.
        /// </summary>
        static readonly int FieldLeft = Ui.Scale(16);
        static readonly int FieldTextPad = Ui.Scale(16);
        static readonly int FieldGap = Ui.Scale(8);
        static readonly int RightPad = Ui.Scale(10);
        static readonly int EmojiSize = Ui.Scale(40);
        static readonly int SendSize = Ui.Scale(44);

        readonly Panel _body;
        readonly Panel _emptyState;
        readonly Panel _header;
        readonly AvatarControl _avatar;
        readonly Label _title;
        readonly Label _subtitle;
        readonly MessageList _list;
        readonly Panel _composerHost;
        readonly TextBox _input;
        readonly Label _placeholder;
        readonly GlyphButton _send;
        readonly GlyphButton _emoji;
        readonly FlowLayoutPanel _callTools;
        /// <summary>
        /// The chat on screen, or null while the empty state is shown; most commands check it and
        /// do nothing when it is null.
        /// </summary>
        ChatDto _chat;
        /// <summary>
        /// Read only by UpdateSubtitle to pick the subtitle text and colour.
        /// </summary>
        bool _online;

        /// <summary>Fires with the ready-to-send message.</summary>
        public event Action<OutgoingMessage> SendRequested;
        /// <summary>
        /// Raised with false from the voice button and true from the video button, and only while a
        /// chat is shown.
        /// </summary>
        public event Action<bool> CallRequested;
        public event Action MediaRequested;
        /// <summary>Opens in-chat message search.</summary>
        public event Action SearchRequested;
        /// <summary>Pages in earlier history.</summary>
        public event Action OlderRequested;
        /// <summary>
        /// Carries the message being edited, the trimmed new text and the EditGeneration at submit
        /// time; the host passes that generation back to CompleteEdit.
        /// </summary>
        public event Action<MessageDto, string, int> EditSubmitted;
        /// <summary>
        /// Incremented by every BeginEdit and CancelEdit, so a result for an edit the user has
        /// since switched or abandoned no longer matches and is ignored.
        /// </summary>
        public int EditGeneration { get; private set; }
        public event Action<MessageDto> DeleteRequested;
        public FlowLayoutPanel WindowTools { get; private set; }
        /// <summary>Header surface, title, subtitle and avatar.</summary>
        public Control HeaderSurface { get { return _header; } }
        public Control HeaderTitle { get { return _title; } }
        public Control HeaderSubtitle { get { return _subtitle; } }
        public Control HeaderAvatar { get { return _avatar; } }
        /// <summary>
        /// Unsent composer text keyed by chat id. Empty text removes the entry rather than storing
        /// an empty string.
        /// </summary>
        readonly Dictionary<string, string> _drafts = new Dictionary<string, string>();

        public ChatPanel()
        {
            BackColor = Ui.Canvas;
            Dock = DockStyle.Fill;

            // Header
            _header = new Panel
            {
                Dock = DockStyle.Top,
                Height = HeaderHeight,
                BackColor = Ui.Panel,
            };
            _avatar = new AvatarControl
            {
                Location = new Point(Ui.Scale(16), Ui.Scale(9)),
                Size = new Size(Ui.Scale(38), Ui.Scale(38)),
            };
            _title = new Label
            {
                AutoSize = false,
                Text = "Snout",
                Font = Ui.HeaderName,
                ForeColor = Ui.Text,
                BackColor = Color.Transparent,
                Location = new Point(Ui.Scale(66), Ui.Scale(7)),
                Height = Ui.Scale(20),
                Width = Ui.Scale(420),
                AutoEllipsis = true,
            };
            _subtitle = new Label
            {
                AutoSize = false,
                Text = "",
                Font = Ui.Small,
                ForeColor = Ui.SubText,
                BackColor = Color.Transparent,
                Location = new Point(Ui.Scale(67), Ui.Scale(27)),
                Height = Ui.Scale(17),
                Width = Ui.Scale(420),
                AutoEllipsis = true,
            };
            // Docked right; after the SetChildIndex call below it takes the outermost right strip
            // of the header.
            WindowTools = new FlowLayoutPanel
            {
                Dock = DockStyle.Right,
                Width = Ui.Scale(150),
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                BackColor = Color.Transparent,
                Padding = new Padding(0, Ui.Scale(12), Ui.Scale(4), 0),
            };

            _header.Controls.Add(_avatar);
            _header.Controls.Add(_title);
            _header.Controls.Add(_subtitle);
            _header.Controls.Add(WindowTools);
            var tools = new FlowLayoutPanel
            {
                Dock = DockStyle.Right,
                Width = Ui.Scale(90),
                Padding = new Padding(0, Ui.Scale(8), 0, 0),
            };
            _callTools = tools;
            tools.Visible = false;
            var audio = new GlyphButton("\uE717") { Size = new Size(Ui.Scale(40), Ui.Scale(40)), AccessibleName = "Voice call" };
            audio.Click += (_, __) => { if (_chat != null && CallRequested != null) CallRequested(false); };
            var video = new GlyphButton("\uE714") { Size = new Size(Ui.Scale(40), Ui.Scale(40)), AccessibleName = "Video call" };
            video.Click += (_, __) => { if (_chat != null && CallRequested != null) CallRequested(true); };
            tools.Controls.Add(audio);
            tools.Controls.Add(video);
            _header.Controls.Add(tools);

            _searchChat = new GlyphButton("\uE721") { Dock = DockStyle.Right, Width = Ui.Scale(40), Visible = false, AccessibleName = "Search this chat" };
            _searchChat.Click += (_, __) => { if (_chat != null && SearchRequested != null) SearchRequested(); };
            _header.Controls.Add(_searchChat);
            // WinForms docks higher-index controls first, so moving WindowTools to the last index
            // lets it claim the rightmost strip, and the call and search buttons line up to its
            // left.
            _header.Controls.SetChildIndex(WindowTools, _header.Controls.Count - 1);

            _header.Resize += (_, __) =>
            {
                // Leaves Ui.Scale(360) on the right for the tool buttons, but keeps the labels at
                // least Ui.Scale(60) wide.
                int labels = Math.Max(Ui.Scale(60), _header.Width - Ui.Scale(360));
                _title.Width = labels;
                _subtitle.Width = labels;
            };

            _body = new Panel { Dock = DockStyle.Fill, BackColor = Ui.Canvas };
            _emptyState = BuildEmptyState();
            // Starts hidden; ShowChat reveals it and ShowEmpty hides it again.
            _list = new MessageList { Dock = DockStyle.Fill, Visible = false };

            // Composer — lives in its own dock region and the list ends above
            // it, so the rounded field paints on a seamless band.
            _composerHost = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = RowMin + RowTop + RowBottom,
                BackColor = Ui.Panel,
                Visible = false,
            };
            // The initial size is only a start: GrowComposer sets the height and top, and
            // PositionComposer sets the width to fit between the field's paddings.
            _input = new TextBox
            {
                Multiline = true,
                WordWrap = true,
                ScrollBars = ScrollBars.None,
                BorderStyle = BorderStyle.None,
                BackColor = Ui.ComposeField,   // matches the pill so it is one field
                ForeColor = Ui.Text,
                Font = Ui.MessageBox,
                AcceptsReturn = true,
                Bounds = new Rectangle(FieldLeft + FieldTextPad, RowTop + Ui.Scale(11),
                    Ui.Scale(200), Ui.Scale(22)),
            };
            _input.KeyDown += OnInputKeyDown;
            // Hint label laid over the text box, visible only while the box is empty; clicking it
            // focuses the box.
            _placeholder = new Label
            {
                Text = "Write a message",
                AutoSize = true,
                Font = Ui.MessageBox,
                ForeColor = Ui.SubText,
                BackColor = Ui.ComposeField,
                Location = new Point(FieldLeft + FieldTextPad, RowTop + Ui.Scale(12)),
                Cursor = Cursors.IBeam,
            };
            _placeholder.Click += (_, __) => _input.Focus();
            _input.TextChanged += (_, __) =>
            {
                bool empty = _input.TextLength == 0;
                if (_placeholder.Visible != empty) _placeholder.Visible = empty;
                // Send is usable with text, or with empty text when editing a message that has
                // media, so an edit can remove a media message's caption. While an edit save is
                // pending it stays disabled.
                bool ready = !empty || (_editing != null && !string.IsNullOrEmpty(_editing.MediaId));
                _send.Filled = ready;
                // One glyph for sending and a different one while editing.
                _send.SetGlyph(_editing == null ? "\uE724" : "\uE73E");
                _send.Enabled = ready && !_editingBusy;
                _send.Invalidate();
                // Every change re-measures the content, so the field grows or shrinks with the
                // text.
                GrowComposer();
            };
            _emoji = new GlyphButton("\uE76E")
            {
                GlyphSize = 13f,
                Size = new Size(EmojiSize, EmojiSize),
                Radius = EmojiSize / 2,
            };
            _emoji.Click += (_, __) => ShowEmoji();
            _emoji.MouseUp += (_, e) =>
            {
                // Right-click on the emoji button asks for media directly, except during an edit.
                if (e.Button == MouseButtons.Right && _editing == null && MediaRequested != null) MediaRequested();
            };
            _send = new GlyphButton("\uE724")
            {
                GlyphSize = 12f,
                Size = new Size(SendSize, SendSize),
                Filled = false,
                Enabled = false,
                Radius = SendSize / 2,
            };
            _send.Click += (_, __) => { Submit(); };

            _composerHost.Controls.Add(_input);
            _composerHost.Controls.Add(_placeholder);
            _composerHost.Controls.Add(_emoji);
            _composerHost.Controls.Add(_send);
            _composerHost.Paint += OnComposerPaint;
            _composerHost.Resize += (_, __) => PositionComposer();
            // The text box was added first and would otherwise cover the hint it overlaps.
            _placeholder.BringToFront();

            _replyBar = new Panel { Dock = DockStyle.Bottom, Height = Ui.Scale(50), BackColor = Ui.Panel, Visible = false };
            _replyLabel = new Label { ForeColor = Ui.Link, Font = Ui.BodySmall, Location = new Point(Ui.Scale(20), Ui.Scale(8)), Size = new Size(Ui.Scale(400), Ui.Scale(38)), AutoEllipsis = true };
            var cancel = new GlyphButton("\uE8BB") { Dock = DockStyle.Right, Width = Ui.Scale(48) };
            cancel.Click += (_, __) => SetReply(null);
            _replyBar.Controls.Add(_replyLabel);
            _replyBar.Controls.Add(cancel);
            // Reply, edit and delete actions on list items go through the same paths as the
            // composer's own reply bar and the host events.
            _list.ReplyRequested += SetReply;
            _list.EditRequested += BeginEdit;
            _list.DeleteRequested += message => { if (DeleteRequested != null) DeleteRequested(message); };
            _list.OlderRequested += () => { if (OlderRequested != null) OlderRequested(); };

            _historyBar = new Panel { Dock = DockStyle.Top, Height = Ui.Scale(34), BackColor = Ui.Panel, Visible = false };
            _older = new LinkLabel {
                Text = "Load earlier messages", Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                LinkColor = Ui.Link, ActiveLinkColor = Ui.Link, VisitedLinkColor = Ui.Link };
            _older.LinkClicked += (_, __) => { if (OlderRequested != null) OlderRequested(); };
            _historyBar.Controls.Add(_older);
            // Higher indexes dock first. While visible, the empty state fills everything.
            // Otherwise the composer takes the bottom, the reply bar sits above it, the history
            // bar takes the top, and the list fills what is left.
            _body.Controls.Add(_list);
            _body.Controls.Add(_historyBar);
            _body.Controls.Add(_replyBar);
            _body.Controls.Add(_composerHost);
            _body.Controls.Add(_emptyState);

            // Added last, so the header docks first and takes the top, and the body fills the
            // rest.
            Controls.Add(_body);
            Controls.Add(_header);

            // Empty state by default
            _emptyState.Visible = true;
            _placeholder.Visible = true;
        }

        /// <summary>
        /// Builds the placeholder shown when no chat is open: logo, name and hint, re-centred on
        /// every resize around the panel's middle.
        /// </summary>
        Panel BuildEmptyState()
        {
            // A plain panel whose content is centered manually on resize.
            var empty = new Panel { Dock = DockStyle.Fill, BackColor = Ui.Canvas };
            int logoSize = Ui.Scale(96);
            var logo = new PictureBox
            {
                Image = Ui.Logo(logoSize),
                Size = new Size(logoSize, logoSize),
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.Transparent,
            };
            var title = new Label
            {
                Text = "Snout",
                AutoSize = true,
                Font = new Font("Segoe UI Semibold", 18f, FontStyle.Bold),
                ForeColor = Ui.Text,
                BackColor = Color.Transparent,
            };
            var hint = new Label
            {
                Text = "Select a chat to start messaging",
                AutoSize = true,
                Font = Ui.Body,
                ForeColor = Ui.SubText,
                BackColor = Color.Transparent,
            };
            empty.Controls.Add(logo);
            empty.Controls.Add(title);
            empty.Controls.Add(hint);
            empty.Resize += (_, __) =>
            {
                int cx = empty.ClientSize.Width / 2, cy = empty.ClientSize.Height / 2;
                // Example, taking Ui.Scale(n) as n: in an 800 by 600 panel the logo's top-left
                // lands at (352, 172), the title's top at 282 and the hint's top at 318. Each is
                // centred horizontally by its own width.
                logo.Location = new Point(cx - logoSize / 2, cy - Ui.Scale(128));
                title.Location = new Point(cx - title.Width / 2, cy - Ui.Scale(18));
                hint.Location = new Point(cx - hint.Width / 2, cy + Ui.Scale(18));
            };
            return empty;
        }

        /// <summary>
        /// Paints the rounded field behind the text box, from FieldLeft to just before the emoji
        /// button, as tall as the band minus its margins, and passes half that height to Ui.Fill
        /// with the rectangle.
        /// </summary>
        void OnComposerPaint(object sender, PaintEventArgs e)
        {
            // Paint may arrive during construction, before every child exists.
            if (_emoji == null) return;
            int pillH = _composerHost.Height - RowTop - RowBottom;
            if (pillH < Ui.Scale(20)) return;   // one empty row — below this the corners pinch
            // Uses the same width rule as PositionComposer, so the painted field and the text box
            // agree.
            int right = _emoji.Left - FieldGap;
            int width = Math.Max(Ui.Scale(60), right - FieldLeft);
            var field = new Rectangle(FieldLeft, RowTop, width, pillH);
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            Ui.Fill(e.Graphics, field, pillH / 2, Ui.ComposeField);
        }

        /// <summary>
        /// Puts the send button at the right edge and the emoji button to its left, each centred
        /// vertically in the row, then fits the text box and hint into the remaining field.
        /// Example, taking Ui.Scale(n) as n and a 600-wide host: send at x 546, emoji at x 498,
        /// field 474 wide, text box 442 wide.
        /// </summary>
        void PositionComposer()
        {
            // Resize can fire while the constructor is still creating these children.
            if (_input == null || _send == null || _emoji == null || _placeholder == null) return;
            int total = _composerHost.ClientSize.Width;
            int row = Math.Max(RowMin, _composerHost.Height - RowTop - RowBottom);
            _send.Location = new Point(total - RightPad - SendSize, RowTop + (row - SendSize) / 2);
            _emoji.Location = new Point(_send.Left - FieldGap - EmojiSize, RowTop + (row - EmojiSize) / 2);
            // Editable field = the pill between the left edge and the emoji
            // button — minus the side paddings, so the text has air on
            // both sides instead of running edge to edge.
            int rightEdge = _emoji.Left - FieldGap;
            int width = Math.Max(Ui.Scale(60), rightEdge - FieldLeft);
            _input.Width = Math.Max(Ui.Scale(40), width - FieldTextPad * 2);
            _placeholder.Location = new Point(FieldLeft + FieldTextPad,
                RowTop + Math.Max(Ui.Scale(4), (row - _placeholder.Height) / 2));
            _composerHost.Invalidate();
        }

        /// <summary>Grows the message field with its content, up to about
        /// five lines.</summary>
        void GrowComposer()
        {
            if (_composerHost == null || _input == null) return;
            int width = Math.Max(Ui.Scale(80), _input.Width);
            // An empty box is measured with a sample string, so the row gets one line's height
            // rather than zero.
            string probe = _input.TextLength == 0 ? "Ag" : _input.Text;
            Size ideal = TextRenderer.MeasureText(
                probe, Ui.MessageBox, new Size(width, Ui.Scale(2000)),
                TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
            // Row height is the text height plus Ui.Scale(22), clamped to RowMin through RowMax.
            // Taking Ui.Scale(n) as n: a 20-high line gives max(22, 20) + 22 = 44, exactly RowMin,
            // so the host is 64 high. A 140-high text gives 162, which is capped at 148, and the
            // box gets 126.
            int rowh = Math.Max(RowMin, Math.Min(RowMax,
                Math.Max(Ui.Scale(22), ideal.Height) + Ui.Scale(22)));
            int newHost = rowh + RowTop + RowBottom;
            if (_composerHost.Height != newHost) _composerHost.Height = newHost;
            _input.Height = Math.Max(Ui.Scale(22), rowh - Ui.Scale(22));
            // Centres the box vertically within the row.
            _input.Top = RowTop + Math.Max(0, (rowh - _input.Height) / 2);
            // Called directly as well, because when the height is unchanged no Resize fires to
            // reposition the children.
            PositionComposer();
        }

        public string ActiveChatId
        {
            // Null while the empty state is shown.
            get { return _chat != null ? _chat.Id : null; }
        }

        public void SetOnline(bool online)
        {
            _online = online;
            UpdateSubtitle();
        }

        void UpdateSubtitle()
        {
            // With no chat the subtitle is blank. Online, it shows the peer's @username, or a
            // generic line when the peer has none.
            if (_chat == null) { _subtitle.Text = ""; return; }
            if (_online)
            {
                _subtitle.Text = string.IsNullOrEmpty(_chat.PeerUsername)
                    ? "Connected to Snout" : "@" + _chat.PeerUsername;
                _subtitle.ForeColor = Ui.Link;
            }
            else
            {
                _subtitle.Text = "connecting…";
                _subtitle.ForeColor = Ui.SubText;
            }
        }

        /// <summary>
        /// Switches to a chat. It saves the composer text under the previous chat before _chat
        /// changes, resets reply and edit mode, restores this chat's draft, and shows a loading
        /// hint until SetMessages arrives.
        /// </summary>
        public void ShowChat(ChatDto chat)
        {
            SaveDraft();
            // Re-showing the same chat keeps its loaded messages.
            if (_chat == null || _chat.Id != chat.Id) _list.Clear();
            _chat = chat;
            // Call buttons are hidden for the chat whose peer username is "snout".
            _callTools.Visible = chat.PeerUsername != "snout";
            _searchChat.Visible = true;
            _historyBar.Visible = false;
            // Cancelling an edit here restores the pre-edit text, which the draft assignment below
            // then overwrites.
            SetReply(null);
            _emptyState.Visible = false;
            _list.Visible = true;
            _composerHost.Visible = true;
            _avatar.PersonName = chat.PeerName;
            _avatar.PersonColor = chat.PeerColor;
            _title.Text = chat.PeerName;
            UpdateSubtitle();
            // restore any unsent draft instead of wiping it
            string draft;
            _input.Text = _drafts.TryGetValue(chat.Id, out draft) ? draft : string.Empty;
            _list.SetEmptyState("Loading messages…", "");
            _send.Filled = _input.TextLength > 0;
            _send.Enabled = _input.TextLength > 0;
            _send.SetGlyph("\uE724");
            GrowComposer();
            _input.Focus();
        }

        public void ShowEmpty()
        {
            // Saves before _chat is cleared, so the draft is stored under the chat being left.
            SaveDraft();
            _chat = null;
            _callTools.Visible = false;
            _searchChat.Visible = false;
            _historyBar.Visible = false;
            SetReply(null);
            _list.Visible = false;
            _composerHost.Visible = false;
            _emptyState.Visible = true;
            _avatar.PersonName = "Snout";
            _avatar.PersonColor = "#65AADD";
            _title.Text = "Snout";
            _subtitle.Text = "";
            _list.Clear();
        }

        void SaveDraft()
        {
            if (_chat != null)
            {
                // During an edit the saved text is the composer content from before the edit
                // began, so edited text is never kept as a draft.
                string text = _editing != null ? (_beforeEdit ?? "") : _input.Text;
                if (text.Length == 0) _drafts.Remove(_chat.Id);
                else _drafts[_chat.Id] = text;
            }
        }

        /// <summary>
        /// Puts text back ahead of whatever the chat already holds, joined by a line break:
        /// restoring "hello" over "draft" gives "hello", a newline, then "draft". For the open chat
        /// it edits the box, moves the caret to the end and records the draft. For any other chat
        /// it merges into the stored draft.
        /// </summary>
        public void RestoreUnsent(string chatId, string text)
        {
            if (_chat != null && _chat.Id == chatId)
            {
                _input.Text = text + (_input.TextLength > 0 ? Environment.NewLine + _input.Text : "");
                _input.SelectionStart = _input.TextLength;
                SaveDraft();
            }
            else
            {
                string draft;
                _drafts.TryGetValue(chatId, out draft);
                _drafts[chatId] = text + (!string.IsNullOrEmpty(draft) ? Environment.NewLine + draft : "");
            }
        }

        /// <summary>
        /// Reply target, attached to the next send and cleared afterwards.
        /// </summary>
        MessageDto _reply;
        /// <summary>
        /// Null closes the bar. A message shows its sender and a preview of its text, or of its
        /// media kind when the text is empty.
        /// </summary>
        void SetReply(MessageDto message)
        {
            // Leaving edit mode first keeps reply and edit from being active together.
            CancelEdit();
            _reply = message;
            _replyBar.Visible = message != null;
            _replyLabel.Text = message == null
                ? ""
                : message.SenderName + Environment.NewLine + Ui.Preview(string.IsNullOrEmpty(message.Text) ? message.MediaKind : message.Text);
            if (message != null) _input.Focus();
        }
        public void ReplyTo(MessageDto message) { SetReply(message); }

        /// <summary>
        /// Message being edited, the composer text from before the edit, and whether a save is
        /// awaiting CompleteEdit.
        /// </summary>
        MessageDto _editing;
        string _beforeEdit;
        bool _editingBusy;
        /// <summary>
        /// Ignored while a save is pending, with no chat, or for a deleted message or one from
        /// another chat. Only the first edit in a row captures the composer text, so moving from
        /// one edit straight to another still restores the original draft on cancel.
        /// </summary>
        public void BeginEdit(MessageDto message)
        {
            if (_editingBusy || _chat == null || message.ChatId != _chat.Id || message.Deleted) return;
            if (_editing == null) _beforeEdit = _input.Text;
            EditGeneration += 1;
            _editing = message;
            _reply = null;
            _replyBar.Visible = true;
            _replyLabel.Text = "Editing message" + Environment.NewLine + "Save to update it for everyone";
            _input.Text = message.Text ?? "";
            _send.SetGlyph("\uE73E");
            _send.Enabled = _input.TextLength > 0 || !string.IsNullOrEmpty(message.MediaId);
            _send.Filled = _send.Enabled;
            _input.Focus();
            _input.SelectionStart = _input.TextLength;
        }
        /// <summary>
        /// Bumps the generation so any pending result is dropped, unlocks the composer and puts
        /// back the text from before editing.
        /// </summary>
        void CancelEdit()
        {
            if (_editing == null) return;
            EditGeneration += 1;
            var before = _beforeEdit ?? "";
            _editing = null;
            _editingBusy = false;
            _beforeEdit = null;
            _input.Enabled = true;
            _emoji.Enabled = true;
            _input.Text = before;
            _send.SetGlyph("\uE724");
            _send.Enabled = _input.TextLength > 0;
            _send.Filled = _send.Enabled;
        }
        public void CompleteEdit(string id, int generation, bool success)
        {
            // Applies only to the current edit of the same message and generation.
            if (_editing == null || _editing.Id != id || generation != EditGeneration) return;
            _editingBusy = false;
            _input.Enabled = true;
            _emoji.Enabled = true;
            // On success SetReply(null) leaves edit mode and restores the pre-edit text. On
            // failure the composer unlocks and keeps the edited text, so it can be saved again.
            if (success) SetReply(null);
            else
            {
                _send.Enabled = true;
                _replyLabel.Text = "Editing message" + Environment.NewLine + "Save to update it for everyone";
            }
        }
        readonly Panel _historyBar;
        readonly LinkLabel _older;
        readonly GlyphButton _searchChat;
        readonly Panel _replyBar;
        readonly Label _replyLabel;
        /// <summary>
        /// The bar shows only while older messages remain. During a load its link is disabled, so a
        /// second request cannot start from it.
        /// </summary>
        public void SetHistoryState(bool hasMore, bool loading)
        {
            _historyBar.Visible = hasMore;
            _older.Enabled = !loading;
            _older.Text = loading ? "Loading earlier messages…" : "Load earlier messages";
        }
        public void PrependMessages(List<MessageDto> messages) { _list.Prepend(messages); }
        public void ConfigureMedia(SnoutApi api) { _list.Api = api; }
        /// <summary>
        /// Sends a media item with the trimmed composer text as its caption and the current reply
        /// target, then clears the box, the draft and the reply. Ignored with no chat or during an
        /// edit.
        /// </summary>
        public void SendMedia(string id)
        {
            if (_chat == null || _editing != null) return;
            var message = new OutgoingMessage { Text = _input.Text.Trim(), MediaId = id, Reply = _reply };
            _input.Clear();
            _drafts.Remove(_chat.Id);
            SetReply(null);
            if (SendRequested != null) SendRequested(message);
        }
        /// <summary>Applies fresh peer info, e.g. after a rename.</summary>
        public void UpdateChatInfo(ChatDto chat)
        {
            // Copies the new values into the existing chat object, and only when the ids match.
            if (_chat == null || chat == null || _chat.Id != chat.Id) return;
            _chat.PeerName = chat.PeerName;
            _chat.PeerUsername = chat.PeerUsername;
            _chat.PeerColor = chat.PeerColor;
            _chat.Unread = chat.Unread;
            _avatar.PersonName = chat.PeerName;
            _avatar.PersonColor = chat.PeerColor;
            _title.Text = chat.PeerName;
            UpdateSubtitle();
        }
        public void SetMessages(List<MessageDto> messages, string myId)
        {
            // Replaces the loading hint set by ShowChat with the hint for a chat that has no
            // messages.
            _list.SetEmptyState("No messages here yet", "Send a message to start the conversation.");
            _list.SetMessages(messages, myId);
        }

        public void AppendMessage(MessageDto message)
        {
            _list.Append(message);
            // When a message with the reply target's id arrives, the bar is refreshed from the new
            // copy, or closed if that copy is deleted.
            if (_reply != null && _reply.Id == message.Id) SetReply(message.Deleted ? null : message);
        }

        public void UpdateSenderName(string userId, string name)
        {
            // The header changes only when the user is this chat's peer; names in the list are
            // updated either way.
            if (_chat != null && _chat.PeerId == userId)
            {
                _chat.PeerName = name;
                _avatar.PersonName = name;
                _title.Text = name;
            }
            _list.UpdateName(userId, name);
        }

        void OnInputKeyDown(object sender, KeyEventArgs e)
        {
            // Escape leaves edit or reply mode. Enter submits, while Shift+Enter falls through so
            // the multiline box inserts a line break.
            if (e.KeyCode == Keys.Escape && (_editing != null || _reply != null))
            {
                e.SuppressKeyPress = true;
                SetReply(null);
            }
            else if (e.KeyCode == Keys.Return && !e.Shift)
            {
                e.SuppressKeyPress = true;
                e.Handled = true;
                Submit();
            }
        }

        void Submit()
        {
            var text = _input.Text.Trim();
            // Trimmed text must be non-empty unless the edit targets a message with media.
            if (_chat == null || (text.Length == 0 && (_editing == null || string.IsNullOrEmpty(_editing.MediaId)))) return;
            if (_editing != null)
            {
                // Edit mode locks the composer and waits for CompleteEdit instead of clearing
                // anything. Without a handler nothing happens.
                if (_editingBusy || EditSubmitted == null) return;
                _editingBusy = true;
                _input.Enabled = false;
                _emoji.Enabled = false;
                _send.Enabled = false;
                _replyLabel.Text = "Saving edit…";
                EditSubmitted(_editing, text, EditGeneration);
                return;
            }
            // Clearing the box fires TextChanged, which resets the hint and send button before the
            // event is raised.
            _input.Text = string.Empty;
            _drafts.Remove(_chat.Id);

            if (SendRequested != null)
            {
                // The outgoing message captures _reply before SetReply(null) below clears it.
                SendRequested(new OutgoingMessage { Text = text, Reply = _reply });
            }
            SetReply(null);
        }

        void ShowEmoji()
        {
            // A new picker is created on every click.
            var picker = new EmojiPicker();
            picker.Picked += glyph =>
            {
                int at = _input.SelectionStart;   // insert at the caret, not the end
                _input.Text = _input.Text.Insert(at, glyph);
                _input.SelectionStart = at + glyph.Length;
                _input.Focus();
            };
            // The editing check runs when the picker raises the request, not when it opens.
            picker.MediaRequested += () => { if (_editing == null && MediaRequested != null) MediaRequested(); };

            Point tl = _emoji.PointToScreen(new Point(0, 0));
            Rectangle area = Screen.FromControl(this).WorkingArea;
            // Aims Ui.Scale(310) left of the button, pulled back so it stays inside the working
            // area's right edge. It goes above the button, or below when above would cross the
            // top, and the final clamp keeps it inside the left and top edges.
            int x = Math.Min(tl.X - Ui.Scale(310), area.Right - picker.Width);
            int y = tl.Y - picker.Height - Ui.Scale(8);
            if (y < area.Top) y = tl.Y + _emoji.Height + Ui.Scale(4);
            picker.Location = new Point(Math.Max(area.Left, x), Math.Max(area.Top, y));
            picker.Show(this);
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // OnResize can run before the constructor assigns the header controls.
            if (_title == null) return;
            int labels = Math.Max(Ui.Scale(80), _header.Width - Ui.Scale(360));
            _title.Width = labels;
            _subtitle.Width = labels;
            PositionComposer();
            // A width change alters where the text wraps, so the height is re-measured too.
            GrowComposer();   // width changed — the field wraps differently
        }
    }
}
