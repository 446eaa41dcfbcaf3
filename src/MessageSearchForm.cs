/*
 * Provides a dialog that searches one chat's messages and hands back the result the user picks for
 * reply, edit or delete. Typing restarts a 400 ms debounce timer, and Return searches at once.
 * Each search runs the API call on a worker thread and applies its result only if the shared
 * _generation counter still matches, so stale results and results arriving after disposal are
 * dropped. A paging cursor taken from the first returned message lets the Earlier matches button
 * fetch older hits and prepend them. Changes passed to ApplyChange while a search is in flight are
 * buffered and replayed once it finishes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Snout
{
    internal sealed class MessageSearchForm : Form
    {
        private readonly SnoutApi _api;
        private readonly string _chatId;
        private readonly string _myId;
        private readonly FieldBox _query;
        private readonly MessageList _results;
        private readonly Label _status;
        private readonly Button _more;
        private readonly System.Windows.Forms.Timer _debounce;
        /// <summary>
        /// Bumped on every keystroke, every search start and disposal; a search whose captured
        /// value no longer matches discards its outcome.
        /// </summary>
        private int _generation;
        /// <summary>
        /// Seq of the first message in the last result, or 0 when that result was empty; sent as
        /// the before argument for Earlier matches, while a fresh search sends 0.
        /// </summary>
        private long _before;
        /// <summary>
        /// True while a search is in flight; it blocks overlapping searches and routes ApplyChange
        /// into _duringSearch.
        /// </summary>
        private bool _loading;
        /// <summary>
        /// Changes that arrive during a search, replayed after its results are shown so that
        /// SetMessages or Prepend cannot overwrite the newer data.
        /// </summary>
        private readonly List<MessageDto> _duringSearch = new List<MessageDto>();
        public MessageDto Selected { get; private set; }
        public string Operation { get; private set; }

        public MessageSearchForm(SnoutApi api, string chatId, string myId)
        {
            _api = api;
            _chatId = chatId;
            _myId = myId;
            Text = "Search this chat";
            BackColor = Ui.Panel;
            ForeColor = Ui.Text;
            Font = Ui.Body;
            Size = new Size(Ui.Scale(640), Ui.Scale(640));
            StartPosition = FormStartPosition.CenterParent;
            var top = new Panel { Dock = DockStyle.Top, Height = Ui.Scale(70) };
            _query = new FieldBox("Search messages in this chat", false)
            {
                LeadGlyph = "\uE721",
                Bounds = new Rectangle(Ui.Scale(16), Ui.Scale(14), Ui.Scale(590), Ui.Scale(42)),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            };
            top.Controls.Add(_query);
            _results = new MessageList { Dock = DockStyle.Fill, Api = api };
            _results.SetEmptyState("Search this conversation", "Type a word or phrase. Right-click a result to reply.");
            _results.ReplyRequested += delegate(MessageDto message) { Choose(message, "reply"); };
            _results.EditRequested += delegate(MessageDto message) { Choose(message, "edit"); };
            _results.DeleteRequested += delegate(MessageDto message) { Choose(message, "delete"); };
            _status = new Label { Text = "Search includes older history.", Dock = DockStyle.Bottom, Height = Ui.Scale(32), TextAlign = ContentAlignment.MiddleCenter, ForeColor = Ui.SubText };
            _more = new Button { Text = "Earlier matches", Dock = DockStyle.Bottom, Height = Ui.Scale(38), Visible = false, FlatStyle = FlatStyle.Flat, BackColor = Ui.Card, ForeColor = Ui.Text };
            _more.Click += delegate { Search(true); };
            Controls.Add(_results);
            Controls.Add(_status);
            Controls.Add(_more);
            Controls.Add(top);
            _debounce = new System.Windows.Forms.Timer { Interval = 400 };
            _debounce.Tick += delegate
            {
                _debounce.Stop();
                Search(false);
            };
            _query.Input.TextChanged += delegate
            {
                // Invalidates any in-flight search and clears _loading, so the debounced search is
                // not rejected by the guard in Search.
                _generation++;
                _loading = false;
                _more.Visible = false;
                _debounce.Stop();
                _debounce.Start();
            };
            _query.Input.KeyDown += delegate(object sender, KeyEventArgs e)
            {
                if (e.KeyCode != Keys.Return) return;
                e.SuppressKeyPress = true;
                // Stopping the timer keeps an already pending debounced search from repeating this
                // one.
                _debounce.Stop();
                Search(false);
            };
            Shown += delegate { _query.Input.Focus(); };
        }

        private async void Search(bool older)
        {
            if (_loading) return;
            var query = _query.Value.Trim();
            if (query.Length == 0) { _results.Clear(); _more.Visible = false; _status.Text = "Type a word or phrase."; return; }
            var generation = ++_generation;
            _loading = true;
            _duringSearch.Clear();
            _more.Enabled = false;
            _status.Text = "Searching…";
            var before = older ? _before : 0;
            try
            {
                var result = await Task.Run(() => _api.SearchMessages(_chatId, query, before));
                if (IsDisposed || generation != _generation) return;
                // For example, if the first message has Seq 120, the next Earlier matches click
                // asks for matches before 120.
                _before = result.Messages.Count > 0 ? result.Messages[0].Seq : 0;
                if (older) _results.Prepend(result.Messages);
                else _results.SetMessages(result.Messages, _myId);
                _more.Visible = result.HasMore;
                _status.Text = result.Messages.Count == 0 ? "No matching messages." : "Right-click a result to reply.";
            }
            catch (Exception ex) { if (!IsDisposed && generation == _generation) _status.Text = ex.Message; }
            finally
            {
                // Only the current search releases _loading and replays the buffer; a superseded
                // search leaves both to the newer one.
                if (!IsDisposed && generation == _generation)
                {
                    foreach (var message in _duringSearch) _results.UpdateExisting(message);
                    _duringSearch.Clear();
                    _loading = false;
                    _more.Enabled = true;
                }
            }
        }
        /// <summary>
        /// After the dialog returns OK, the caller reads Selected and Operation, which is reply,
        /// edit or delete.
        /// </summary>
        private void Choose(MessageDto message, string operation) { Selected = message; Operation = operation; DialogResult = DialogResult.OK; Close(); }
        public void ApplyChange(MessageDto message)
        {
            // Changes for other chats are ignored.
            if (message.ChatId != _chatId || IsDisposed) return;
            if (_loading) _duringSearch.Add(message);
            else _results.UpdateExisting(message);
        }
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData != Keys.Escape) return base.ProcessCmdKey(ref msg, keyData);
            Close(); return true;
        }
        protected override void Dispose(bool disposing)
        {
            // Bumping the generation makes any outstanding search skip all of its UI updates when
            // it resumes.
            if (disposing) { _generation++; _debounce.Dispose(); }
            base.Dispose(disposing);
        }
    }
}
