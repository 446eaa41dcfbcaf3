/*
 * Paints a scrollable list of ChatDto rows itself, one fixed-height row per chat, with selection,
 * hover, mouse wheel, keyboard and a draggable scroll thumb. All positions come from one pixel
 * offset, _scroll, which every path clamps to 0..MaxScroll. A row's top is index * RowHeight -
 * _scroll, and Thumb, IndexAt and OnPaint all derive from that. The selection is an index into
 * _items, so SetChats looks it up again by chat id after the list is replaced. Clicks, keys and
 * SelectFirst raise SelectionChanged; SetChats and Select do not.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Snout
{
    /// <summary>
    /// The chat list, drawn directly as ordinary WinForms paint.
    /// </summary>
    internal sealed class ChatList : Control
    {
        /// <summary>
        /// Every row has this height; all hit testing and scroll math multiply or divide by it.
        /// </summary>
        private static readonly int RowHeight = Ui.Scale(62);
        private static readonly int ScrollWidth = Ui.Scale(8);

        /// <summary>Raised when the user picks a chat by a click, the keyboard
        /// or a double click.</summary>
        public event Action SelectionChanged;

        private readonly List<ChatDto> _items = new List<ChatDto>();
        private int _selected = -1;
        /// <summary>
        /// Pixels of content hidden above the top edge.
        /// </summary>
        private int _scroll;
        private int _hover = -1;

        private bool _dragging;
        private int _dragStart;
        /// <summary>
        /// The mouse-down y and the offset at that moment; each move recomputes from this origin
        /// rather than adding up small steps.
        /// </summary>
        private int _dragScroll;

        public ChatList()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Ui.Panel;
            ForeColor = Ui.Text;
            Cursor = Cursors.Hand;
            TabStop = false;
        }

        /// <summary>
        /// Compared with each chat's LastSenderId to decide whether its preview gets the "You: "
        /// prefix.
        /// </summary>
        public string MyUserId { get; set; }

        public int Count { get { return _items.Count; } }

        public ChatDto SelectedChat
        {
            get { return _selected >= 0 && _selected < _items.Count ? _items[_selected] : null; }
        }

        public void SetChats(List<ChatDto> chats, string keepId)
        {
            _items.Clear();
            if (chats != null) _items.AddRange(chats);
            // Index-based state is cleared because the old indexes do not match the new list.
            _selected = -1;
            _hover = -1;

            // Keeping the selection by id is what lets a new message reorder
            // the list without the highlight jumping to another chat.
            if (!String.IsNullOrEmpty(keepId))
            {
                for (int i = 0; i < _items.Count; i++)
                {
                    if (_items[i].Id != keepId) continue;
                    _selected = i;
                    break;
                }
            }
            // With no kept selection the list goes back to the top; otherwise it scrolls just
            // enough to keep the kept chat in view.
            if (_selected < 0)
            {
                _scroll = 0;
            }
            else
            {
                EnsureVisible(_selected);
            }
            // The new list may be shorter than the old one, so the offset is clamped again.
            _scroll = Math.Max(0, Math.Min(MaxScroll, _scroll));
            Invalidate();
        }

        /// <summary>
        /// Selects by id without raising SelectionChanged; an unknown id, or the chat already
        /// selected, changes nothing and causes no repaint.
        /// </summary>
        public void Select(string chatId)
        {
            for (int i = 0; i < _items.Count; i++)
            {
                if (_items[i].Id != chatId) continue;
                if (_selected != i)
                {
                    _selected = i;
                    EnsureVisible(i);
                    Invalidate();
                }
                return;
            }
        }

        /// <summary>
        /// Unlike Select, this raises SelectionChanged; on an empty list it does nothing.
        /// </summary>
        public void SelectFirst()
        {
            if (_items.Count == 0) return;
            _selected = 0;
            EnsureVisible(0);
            Invalidate();
            RaiseSelection();
        }

        private int MaxScroll
        {
            // With RowHeight 62, 10 chats and a height of 400, the content is 620 px and the
            // offset can reach 220; when the rows fit, it stays 0.
            get { return Math.Max(0, _items.Count * RowHeight - ClientSize.Height); }
        }

        private void ScrollBy(int delta)
        {
            int next = Math.Max(0, Math.Min(MaxScroll, _scroll + delta));
            // A scroll already at a limit is clamped back to the same value and skips the repaint.
            if (next == _scroll) return;
            _scroll = next;
            Invalidate();
        }

        private void EnsureVisible(int index)
        {
            // Scrolls by the smallest amount that shows the row: with RowHeight 62 and height 400,
            // index 8 starts at 496, its bottom 558 is past 400 at offset 0, so _scroll becomes
            // 158.
            int top = index * RowHeight;
            if (top < _scroll)
            {
                _scroll = top;
            }
            else if (top + RowHeight > _scroll + ClientSize.Height)
            {
                _scroll = top + RowHeight - ClientSize.Height;
            }
            _scroll = Math.Max(0, Math.Min(MaxScroll, _scroll));
        }

        private int IndexAt(int y)
        {
            if (_items.Count == 0 || ClientSize.Height <= 0) return -1;
            // With RowHeight 62, a click at y 30 with _scroll 100 gives (30 + 100) / 62 = row 2.
            int index = (y + _scroll) / RowHeight;
            return index >= 0 && index < _items.Count ? index : -1;
        }

        /// <summary>
        /// Size and place the thumb in proportion: track 400 with 620 px of content gives a thumb
        /// of 400 * 400 / 620 = 258, leaving 142 px of travel; at _scroll 110 of 220 the top is 110
        /// * 142 / 220 = 71.
        /// </summary>
        private Rectangle Thumb()
        {
            int content = _items.Count * RowHeight;
            if (content <= ClientSize.Height || ClientSize.Height <= 0) return Rectangle.Empty;

            int track = ClientSize.Height;
            // The product is computed in long because track squared can overflow int on very tall
            // controls.
            int thumb = Math.Max(Ui.Scale(40), (int)((long)track * track / content));
            int travel = Math.Max(1, track - thumb);
            int max = MaxScroll;
            int top = max == 0 ? 0 : (int)((long)_scroll * travel / max);
            // The thumb is drawn as a narrow bar inside the ScrollWidth strip, inset at both ends.
            return new Rectangle(ClientSize.Width - ScrollWidth + Ui.Scale(1), top + Ui.Scale(2), Ui.Scale(4), thumb - Ui.Scale(4));
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // A taller control lowers MaxScroll, so the offset is clamped again.
            _scroll = Math.Max(0, Math.Min(MaxScroll, _scroll));
            Invalidate();
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            // A positive wheel delta scrolls up; one standard 120-unit notch moves the list 120
            // pixels.
            ScrollBy(-e.Delta);
        }

        protected override bool IsInputKey(Keys keyData)
        {
            switch (keyData)
            {
                case Keys.Up:
                case Keys.Down:
                case Keys.PageUp:
                case Keys.PageDown:
                case Keys.Home:
                case Keys.End:
                    return true;
            }
            return base.IsInputKey(keyData);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (_items.Count == 0) return;

            // A page is the number of whole rows that fit, and never less than 1.
            int page = Math.Max(1, ClientSize.Height / RowHeight);
            int target = _selected;
            if (e.KeyCode == Keys.Up)
            {
                // With no selection, both Up and Down go to the first row.
                target = _selected < 0 ? 0 : _selected - 1;
            }
            else if (e.KeyCode == Keys.Down)
            {
                target = _selected < 0 ? 0 : _selected + 1;
            }
            else if (e.KeyCode == Keys.PageUp)
            {
                target = (_selected < 0 ? 0 : _selected) - page;
            }
            else if (e.KeyCode == Keys.PageDown)
            {
                target = (_selected < 0 ? 0 : _selected) + page;
            }
            else if (e.KeyCode == Keys.Home)
            {
                target = 0;
            }
            else if (e.KeyCode == Keys.End)
            {
                target = _items.Count - 1;
            }
            else
            {
                return;
            }

            // Up on row 0 gives -1, which is clamped to 0; that equals _selected, so the method
            // returns without raising the event.
            target = Math.Max(0, Math.Min(_items.Count - 1, target));
            if (target == _selected) return;
            _selected = target;
            EnsureVisible(target);
            Invalidate();
            RaiseSelection();
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Taking focus here is what lets the arrow keys reach this control after a click.
            Focus();
            if (e.Button != MouseButtons.Left) return;

            Rectangle thumb = Thumb();
            // Any left press in the rightmost strip starts a drag whenever a thumb exists, even
            // beside the thumb rather than on it.
            if (!thumb.IsEmpty && e.X >= ClientSize.Width - ScrollWidth - Ui.Scale(10))
            {
                _dragging = true;
                _dragStart = e.Y;
                _dragScroll = _scroll;
                return;
            }

            int hit = IndexAt(e.Y);
            if (hit < 0) return;
            // A single click raises the event only when it moves the selection to another row.
            if (_selected != hit)
            {
                _selected = hit;
                Invalidate();
                RaiseSelection();
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (_dragging)
            {
                // A list emptied during the drag has no content; 1 keeps the division defined.
                int content = Math.Max(1, _items.Count * RowHeight);
                int thumb = Math.Max(Ui.Scale(40), (int)((long)ClientSize.Height * ClientSize.Height / content));
                int travel = Math.Max(1, ClientSize.Height - thumb);
                // Mouse movement is converted from thumb pixels to content pixels: dragging 71 px
                // with 142 px of travel and MaxScroll 220 moves the content 71 * 220 / 142 = 110.
                int next = _dragScroll + (int)((long)(e.Y - _dragStart) * MaxScroll / travel);
                _scroll = Math.Max(0, Math.Min(MaxScroll, next));
                Invalidate();
                return;
            }
            int hover = IndexAt(e.Y);
            // Repaints only when the pointer enters another row.
            if (hover == _hover) return;
            _hover = hover;
            Invalidate();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            // Ending a drag repaints so the thumb goes back to its lighter idle colour.
            _dragging = false;
            Invalidate();
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            if (_hover == -1) return;
            _hover = -1;
            Invalidate();
        }

        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            base.OnMouseDoubleClick(e);
            int hit = IndexAt(e.Y);
            // Raises even when the row is already selected, unlike a single click, so a double
            // click can pick the current chat again.
            if (hit < 0 || hit >= _items.Count) return;
            _selected = hit;
            Invalidate();
            RaiseSelection();
        }

        private void RaiseSelection()
        {
            // Copying the delegate first means a handler removed between the null check and the
            // call cannot cause a null call.
            var selectionChanged = SelectionChanged;
            if (selectionChanged != null) selectionChanged();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics graphics = e.Graphics;
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.Clear(Ui.Panel);

            // Painting starts at the first partly visible row and stops once a row's top is past
            // the bottom edge.
            int first = Math.Max(0, _scroll / RowHeight);
            for (int i = first; i < _items.Count; i++)
            {
                int top = i * RowHeight - _scroll;
                if (top > ClientSize.Height) break;
                DrawRow(graphics, _items[i], i, new Rectangle(0, top, ClientSize.Width, RowHeight));
            }

            Rectangle thumb = Thumb();
            if (!thumb.IsEmpty)
            {
                // The thumb is more opaque while being dragged (alpha 150) than when idle (80).
                Ui.Fill(graphics, thumb, Ui.Scale(2), Color.FromArgb(_dragging ? 150 : 80, 110, 132, 156));
            }
        }

        private void DrawRow(Graphics graphics, ChatDto chat, int index, Rectangle row)
        {
            bool selected = index == _selected;
            if (selected)
            {
                using (SolidBrush brush = new SolidBrush(Ui.ActiveChat))
                {
                    graphics.FillRectangle(brush, row);
                }
            }
            else if (index == _hover)
            {
                using (SolidBrush brush = new SolidBrush(Ui.PanelHover))
                {
                    graphics.FillRectangle(brush, row);
                }
            }

            Rectangle avatarRect = new Rectangle(row.Left + Ui.Scale(10), row.Top + Ui.Scale(8), Ui.Scale(46), Ui.Scale(46));
            Ui.Avatar(graphics, avatarRect, chat.PeerName, chat.PeerColor, false);

            bool mine = chat.LastSenderId == (MyUserId ?? "");
            string preview = String.IsNullOrEmpty(chat.LastText) ? "No messages yet" : Ui.Preview(chat.LastText);
            if (mine) preview = "You: " + preview;
            // A long message is cut before measuring rather than clipped afterwards.
            if (preview.Length > 200)
            {
                // If character 199 is the first half of a surrogate pair, the cut is made at 199
                // so the pair is not split.
                int cut = Char.IsHighSurrogate(preview[199]) ? 199 : 200;
                preview = preview.Substring(0, cut) + "…";
            }
            string time = Ui.ShortTime(chat.LocalTime());

            Size timeSize = TextRenderer.MeasureText(time, Ui.DialogTime);
            int timeWidth = Math.Max(Ui.Scale(38), timeSize.Width + Ui.Scale(2));
            int textLeft = row.Left + Ui.Scale(68);
            // The name gets the row width left after the avatar column, the time and the margins,
            // but never less than 40 scaled units.
            int nameWidth = Math.Max(Ui.Scale(40), row.Width - Ui.Scale(68) - timeWidth - Ui.Scale(26));

            Size badgeSize = Size.Empty;
            string badge = String.Empty;
            int badgeWidth = 0;
            if (chat.Unread > 0)
            {
                // Counts above 99 show as "99+" so the badge stays short.
                badge = chat.Unread > 99 ? "99+" : chat.Unread.ToString();
                badgeSize = TextRenderer.MeasureText(badge, Ui.Badge);
                badgeWidth = Math.Max(Ui.Scale(19), badgeSize.Width + Ui.Scale(10));
            }

            TextRenderer.DrawText(graphics, chat.PeerName ?? "Snout", Ui.DialogName,
                new Rectangle(textLeft, row.Top + Ui.Scale(9), nameWidth, Ui.Scale(20)), Color.White,
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);

            // The preview narrows by the badge width plus a gap when there is a badge.
            Rectangle previewRect = new Rectangle(textLeft, row.Top + Ui.Scale(33),
                Math.Max(Ui.Scale(30), row.Width - Ui.Scale(68) - Ui.Scale(12) - (badgeWidth > 0 ? badgeWidth + Ui.Scale(8) : 0)),
                Ui.Scale(22));
            // The clip keeps emoji text inside the preview box; saving and restoring the state
            // removes the clip for the drawing that follows.
            GraphicsState state = graphics.Save();
            graphics.SetClip(previewRect);
            EmojiText.Draw(graphics, EmojiText.Measure(preview, Ui.DialogText, previewRect.Width), previewRect.Location, Ui.DialogText,
                selected ? Color.FromArgb(200, 220, 236) : Ui.Muted);
            graphics.Restore(state);

            TextRenderer.DrawText(graphics, time, Ui.DialogTime,
                new Rectangle(row.Right - Ui.Scale(12) - timeWidth, row.Top + Ui.Scale(11), timeWidth, Ui.Scale(17)),
                selected ? Color.FromArgb(190, 216, 236) : (chat.Unread > 0 ? Ui.Check : Ui.SubText),
                TextFormatFlags.NoPrefix | TextFormatFlags.Right);

            // Rows without unread messages get no badge.
            if (chat.Unread <= 0) return;

            Rectangle badgeRect = new Rectangle(row.Right - Ui.Scale(10) - badgeWidth, row.Top + Ui.Scale(34), badgeWidth, Ui.Scale(19));
            Ui.Fill(graphics, badgeRect, Ui.Scale(10), selected ? Color.White : Ui.Accent);
            TextRenderer.DrawText(graphics, badge, Ui.Badge, badgeRect,
                selected ? Ui.ActiveChat : Color.White,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix
                | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }
    }
}
