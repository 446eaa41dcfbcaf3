using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace Snout
{
    /// <summary>
    /// A conversation drawn as bubbles, oldest at the top, with wheel scrolling and a thin
    /// scrollbar as in ChatList.
    /// </summary>
    internal sealed class MessageList : Control
    {
        private static readonly int ScrollWidth = Ui.Scale(8);
        private static readonly int Side = Ui.Scale(14);
        private static readonly int Gap = Ui.Scale(6);
        private static readonly int PadX = Ui.Scale(12);
        private static readonly int PadY = Ui.Scale(7);
        private static readonly int Space = Ui.Scale(4);
        private static readonly int Radius = Ui.Scale(12);
        private static readonly int NameHeight = Ui.Scale(20);
        private static readonly int QuoteHeight = Ui.Scale(36);
        private static readonly int MediaSize = Ui.Scale(180);
        private static readonly int FooterHeight = Ui.Scale(16);

        public event Action<MessageDto> ReplyRequested;
        public event Action<MessageDto> EditRequested;
        public event Action<MessageDto> DeleteRequested;
        /// <summary>Raised when the user scrolls to the top, asking for the page before.</summary>
        public event Action OlderRequested;

        /// <summary>
        /// One laid-out message. Bubble is in content coordinates; the other rectangles and the
        /// text origin are relative to the bubble, and empty when the part is absent.
        /// </summary>
        private sealed class Row
        {
            public MessageDto Message;
            public bool Mine;
            public Rectangle Bubble, Quote, Media, Footer;
            public EmojiText.Layout Text;
            public Point TextAt;
            public string Time;
        }

        private readonly List<Row> _rows = new List<Row>();
        private readonly MediaImageCache _media;
        private string _myId;
        private string _emptyTitle = "";
        private string _emptyHint = "";
        private int _layoutWidth;
        private int _content;
        private int _scroll;
        /// <summary>
        /// True while the view ends at the newest message, so new messages and resizes keep it
        /// there.
        /// </summary>
        private bool _follow = true;

        private bool _dragging;
        private int _dragStart;
        private int _dragScroll;

        public MessageList()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Ui.Canvas;
            ForeColor = Ui.Text;
            TabStop = false;
            _media = new MediaImageCache(this);
        }

        /// <summary>The connection the media pictures are fetched with.</summary>
        public SnoutApi Api
        {
            get { return _media.Api; }
            set { _media.Api = value; }
        }

        public void SetEmptyState(string title, string hint)
        {
            _emptyTitle = title ?? "";
            _emptyHint = hint ?? "";
            Invalidate();
        }

        /// <summary>Shows these messages (oldest first) in place of the current ones, scrolled to the newest.</summary>
        public void SetMessages(List<MessageDto> messages, string myId)
        {
            _myId = myId;
            _rows.Clear();
            _rows.AddRange(messages.Select(Measure));
            Place();
            SetScroll(MaxScroll);
        }

        /// <summary>
        /// A message already shown (same Id) is replaced in place; any other goes in by Seq,
        /// before the first row with a greater one, or at the end. One older than the oldest row
        /// shown is left out: it comes with its page of earlier messages.
        /// </summary>
        public void Append(MessageDto message)
        {
            int index = IndexOf(message.Id);
            if (index >= 0) _rows[index] = Measure(message);
            else if (_rows.Count > 0 && message.Seq < _rows[0].Message.Seq) return;
            else
            {
                int after = _rows.FindIndex(row => row.Message.Seq > message.Seq);
                _rows.Insert(after < 0 ? _rows.Count : after, Measure(message));
            }
            Refit();
        }

        /// <summary>
        /// Puts an older page above. The distance from the bottom is kept, so what is on screen
        /// stays where it is.
        /// </summary>
        public void Prepend(List<MessageDto> messages)
        {
            int fromBottom = MaxScroll - _scroll;
            _rows.InsertRange(0, messages.Select(Measure));
            Place();
            SetScroll(MaxScroll - fromBottom);
            // A thumb drag in progress continues from here, or its next move would jump to the top.
            _dragStart = PointToClient(MousePosition).Y;
            _dragScroll = _scroll;
        }

        /// <summary>Replaces a message already shown; one that is not shown is ignored.</summary>
        public void UpdateExisting(MessageDto message)
        {
            int index = IndexOf(message.Id);
            if (index < 0) return;
            _rows[index] = Measure(message);
            Refit();
        }

        public void UpdateName(string userId, string name)
        {
            for (int i = 0; i < _rows.Count; i++)
            {
                if (_rows[i].Message.SenderId != userId) continue;
                _rows[i].Message.SenderName = name;
                _rows[i] = Measure(_rows[i].Message);
            }
            Refit();
        }

        public void Clear()
        {
            _rows.Clear();
            Place();
            SetScroll(0);
        }

        private int IndexOf(string id)
        {
            return _rows.FindIndex(row => row.Message.Id == id);
        }

        private int MaxScroll
        {
            get { return Math.Max(0, _content - ClientSize.Height); }
        }

        /// <summary>
        /// The screen Y of content Y 0. A conversation shorter than the view sits at its bottom.
        /// </summary>
        private int Origin
        {
            get { return Math.Max(0, ClientSize.Height - _content) - _scroll; }
        }

        /// <summary>Bubbles are at most three quarters of the width, within 140 and 520 pixels.</summary>
        private int BubbleMax
        {
            get { return Math.Max(Ui.Scale(140), Math.Min(Ui.Scale(520), (ClientSize.Width - ScrollWidth - 2 * Side) * 3 / 4)); }
        }

        /// <summary>Lays one message out at the current width.</summary>
        private Row Measure(MessageDto message)
        {
            Row row = new Row { Message = message, Mine = message.SenderId == _myId };
            int inner = BubbleMax - 2 * PadX;
            int y = PadY;
            if (message.Deleted)
            {
                row.Text = EmojiText.Measure("Message deleted", Ui.MessageBox, inner);
                row.TextAt = new Point(PadX, y);
                row.Bubble.Size = new Size(row.Text.Width + 2 * PadX, y + row.Text.Height + PadY);
                return row;
            }
            DateTime time = message.LocalTime;
            row.Time = time.ToString(time.Date == DateTime.Today ? "HH:mm" : "dd.MM.yy HH:mm") + (message.Edited ? "  edited" : "");
            int width = TextRenderer.MeasureText(row.Time, Ui.Tiny).Width + Ui.Scale(4);
            if (!row.Mine)
            {
                width = Math.Max(width, TextRenderer.MeasureText(message.SenderName ?? "", Ui.DialogName).Width);
                y += NameHeight;
            }
            if (!string.IsNullOrEmpty(message.ReplyToId))
            {
                width = Math.Max(width, Ui.Scale(10) + Math.Max(TextRenderer.MeasureText(message.ReplyName ?? "", Ui.Small).Width,
                    TextRenderer.MeasureText(Ui.Preview(message.ReplyText), Ui.Small).Width));
                row.Quote = new Rectangle(PadX, y, 0, QuoteHeight);
                y += QuoteHeight + Space;
            }
            if (!string.IsNullOrEmpty(message.MediaId))
            {
                width = Math.Max(width, MediaSize);
                row.Media = new Rectangle(PadX, y, MediaSize, MediaSize);
                y += MediaSize + Space;
            }
            if (!string.IsNullOrEmpty(message.Text))
            {
                row.Text = EmojiText.Measure(message.Text, Ui.MessageBox, inner);
                row.TextAt = new Point(PadX, y);
                width = Math.Max(width, row.Text.Width);
                y += row.Text.Height;
            }
            // The quote and the time line span the inner width, which is known only now.
            width = Math.Min(inner, width);
            if (row.Quote.Height > 0) row.Quote.Width = width;
            row.Footer = new Rectangle(PadX, y, width, FooterHeight);
            row.Bubble.Size = new Size(width + 2 * PadX, y + FooterHeight + PadY);
            return row;
        }

        /// <summary>Puts every bubble in place, mine at the right, and sums the content height.</summary>
        private void Place()
        {
            int y = 2 * Gap;
            foreach (Row row in _rows)
            {
                row.Bubble.Location = new Point(row.Mine ? ClientSize.Width - ScrollWidth - Side - row.Bubble.Width : Side, y);
                y += row.Bubble.Height + Gap;
            }
            _content = _rows.Count == 0 ? 0 : y + Gap;
        }

        /// <summary>After a change the view follows the newest if it was at the bottom, else stays.</summary>
        private void Refit()
        {
            bool follow = _follow;
            Place();
            SetScroll(follow ? MaxScroll : _scroll);
        }

        private void SetScroll(int value)
        {
            _scroll = Math.Max(0, Math.Min(MaxScroll, value));
            _follow = _scroll >= MaxScroll;
            Invalidate();
        }

        /// <summary>
        /// A scroll by the user. Reaching the top asks for older messages; the receiver ignores it
        /// while a page is loading or none is left.
        /// </summary>
        private void ScrollTo(int value)
        {
            SetScroll(value);
            if (value <= 0 && _rows.Count > 0 && OlderRequested != null) OlderRequested();
        }

        private Row RowAt(Point point)
        {
            Point content = new Point(point.X, point.Y - Origin);
            return _rows.FirstOrDefault(row => row.Bubble.Contains(content));
        }

        private Rectangle Thumb()
        {
            if (_content <= ClientSize.Height || ClientSize.Height <= 0) return Rectangle.Empty;
            int track = ClientSize.Height;
            int thumb = Math.Max(Ui.Scale(40), (int)((long)track * track / _content));
            int travel = Math.Max(1, track - thumb);
            int max = MaxScroll;
            int top = max == 0 ? 0 : (int)((long)_scroll * travel / max);
            return new Rectangle(ClientSize.Width - ScrollWidth + Ui.Scale(1), top + Ui.Scale(2), Ui.Scale(4), thumb - Ui.Scale(4));
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // Wrapping depends only on the width, so a change of height keeps the layouts.
            if (ClientSize.Width != _layoutWidth)
            {
                _layoutWidth = ClientSize.Width;
                for (int i = 0; i < _rows.Count; i++) _rows[i] = Measure(_rows[i].Message);
            }
            Refit();
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            ScrollTo(_scroll - e.Delta);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            Focus();
            if (e.Button != MouseButtons.Left) return;
            if (!Thumb().IsEmpty && e.X >= ClientSize.Width - ScrollWidth - Ui.Scale(10))
            {
                _dragging = true;
                _dragStart = e.Y;
                _dragScroll = _scroll;
                return;
            }
            // A click on a picture that could not be loaded tries the failed downloads again.
            Row row = RowAt(e.Location);
            if (row == null || row.Media.IsEmpty || row.Message.Deleted || !_media.Failed(row.Message.MediaId)) return;
            Rectangle media = row.Media;
            media.Offset(row.Bubble.Left, row.Bubble.Top + Origin);
            if (!media.Contains(e.Location)) return;
            _media.RetryFailures();
            Invalidate();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (!_dragging) return;
            int thumb = Math.Max(Ui.Scale(40), (int)((long)ClientSize.Height * ClientSize.Height / Math.Max(1, _content)));
            int travel = Math.Max(1, ClientSize.Height - thumb);
            ScrollTo(_dragScroll + (int)((long)(e.Y - _dragStart) * MaxScroll / travel));
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            _dragging = false;
            Invalidate();
            if (e.Button != MouseButtons.Right) return;
            Row row = RowAt(e.Location);
            if (row == null) return;
            MessageDto message = row.Message;
            ContextMenuStrip menu = new DarkMenu();
            // Disposed after the click on an item has run, so menus do not pile up.
            menu.Closed += delegate { BeginInvoke(new MethodInvoker(menu.Dispose)); };
            menu.Items.Add("Reply", null, delegate { Raise(ReplyRequested, message); });
            if (row.Mine && !message.Deleted)
            {
                menu.Items.Add("Edit", null, delegate { Raise(EditRequested, message); });
                menu.Items.Add("Delete", null, delegate { Raise(DeleteRequested, message); });
            }
            menu.Show(this, e.Location);
        }

        private static void Raise(Action<MessageDto> handler, MessageDto message)
        {
            if (handler != null) handler(message);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics graphics = e.Graphics;
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.Clear(Ui.Canvas);
            if (_rows.Count == 0)
            {
                DrawEmpty(graphics);
                return;
            }
            int origin = Origin;
            foreach (Row row in _rows)
            {
                Point at = new Point(row.Bubble.Left, row.Bubble.Top + origin);
                if (at.Y > ClientSize.Height) break;
                if (at.Y + row.Bubble.Height >= 0) DrawRow(graphics, row, at);
            }
            Rectangle thumb = Thumb();
            if (!thumb.IsEmpty)
            {
                Ui.Fill(graphics, thumb, Ui.Scale(2), Color.FromArgb(_dragging ? 150 : 80, 110, 132, 156));
            }
        }

        /// <summary>The empty-state title and hint, centred on a card.</summary>
        private void DrawEmpty(Graphics graphics)
        {
            Size title = TextRenderer.MeasureText(_emptyTitle, Ui.DialogName);
            Size hint = _emptyHint.Length == 0 ? Size.Empty : TextRenderer.MeasureText(_emptyHint, Ui.BodySmall);
            int width = Math.Max(title.Width, hint.Width) + Ui.Scale(40);
            int height = title.Height + hint.Height + Ui.Scale(24);
            Rectangle card = new Rectangle((ClientSize.Width - width) / 2, (ClientSize.Height - height) / 2, width, height);
            Ui.Fill(graphics, card, Ui.Scale(14), Ui.Panel);
            TextRenderer.DrawText(graphics, _emptyTitle, Ui.DialogName, new Rectangle(card.Left, card.Top + Ui.Scale(12), width, title.Height),
                Ui.Text, TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix);
            TextRenderer.DrawText(graphics, _emptyHint, Ui.BodySmall, new Rectangle(card.Left, card.Top + Ui.Scale(12) + title.Height, width, hint.Height),
                Ui.SubText, TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix);
        }

        private void DrawRow(Graphics graphics, Row row, Point at)
        {
            MessageDto message = row.Message;
            Ui.Fill(graphics, new Rectangle(at, row.Bubble.Size), Radius, row.Mine ? Ui.Accent : Ui.Card);
            Color text = row.Mine ? Ui.Ink : Ui.Text;
            Color soft = row.Mine ? Color.FromArgb(205, 225, 245) : Ui.SubText;
            Color name = row.Mine ? Ui.Ink : Ui.Link;
            if (row.Text != null)
            {
                EmojiText.Draw(graphics, row.Text, new Point(at.X + row.TextAt.X, at.Y + row.TextAt.Y), Ui.MessageBox, message.Deleted ? soft : text);
            }
            if (message.Deleted) return;
            if (!row.Mine)
            {
                TextRenderer.DrawText(graphics, message.SenderName, Ui.DialogName, new Rectangle(at.X + PadX, at.Y + PadY, row.Footer.Width, NameHeight),
                    name, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
            }
            if (!row.Quote.IsEmpty)
            {
                Rectangle quote = row.Quote;
                quote.Offset(at);
                Ui.Fill(graphics, new Rectangle(quote.Left, quote.Top, Ui.Scale(3), quote.Height), Ui.Scale(1), name);
                Rectangle line = new Rectangle(quote.Left + Ui.Scale(10), quote.Top, quote.Width - Ui.Scale(10), quote.Height / 2);
                TextRenderer.DrawText(graphics, message.ReplyName, Ui.Small, line, name, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
                line.Offset(0, line.Height);
                TextRenderer.DrawText(graphics, Ui.Preview(message.ReplyText), Ui.Small, line, text, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
            }
            if (!row.Media.IsEmpty) DrawMedia(graphics, message.MediaId, new Rectangle(at.X + row.Media.X, at.Y + row.Media.Y, row.Media.Width, row.Media.Height), soft);
            Rectangle footer = row.Footer;
            footer.Offset(at);
            TextRenderer.DrawText(graphics, row.Time, Ui.Tiny, footer, soft, TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
        }

        /// <summary>
        /// The picture fitted into its box, keeping its proportions; a box while it loads, and a
        /// "could not load" box after it failed.
        /// </summary>
        private void DrawMedia(Graphics graphics, string id, Rectangle box, Color soft)
        {
            Image image = _media.Get(id);
            if (image == null)
            {
                Ui.Fill(graphics, box, Ui.Scale(8), Color.FromArgb(48, 0, 0, 0));
                if (_media.Failed(id))
                {
                    TextRenderer.DrawText(graphics, "Could not load\nClick to retry", Ui.Small, box, soft,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
                }
                return;
            }
            float scale = Math.Min((float)box.Width / image.Width, (float)box.Height / image.Height);
            int width = (int)(image.Width * scale), height = (int)(image.Height * scale);
            graphics.DrawImage(image, new Rectangle(box.Left + (box.Width - width) / 2, box.Top + (box.Height - height) / 2, width, height));
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) _media.Dispose();
            base.Dispose(disposing);
        }
    }
}
