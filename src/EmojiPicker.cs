/*
 * Shows a borderless popup with a fixed grid of emoji buttons above a button for stickers and
 * GIFs. Clicking an emoji raises Picked with that glyph and then closes the popup. The bottom
 * button closes the popup first and then raises MediaRequested. Losing activation also closes the
 * popup, so clicking anywhere else dismisses it. StartPosition is Manual, so the caller places it.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Snout
{
    internal sealed class EmojiPicker : Form
    {
        public event Action<string> Picked;
        public event Action MediaRequested;

        // A grid of the common ones.
        private static readonly string[] Glyphs = {
            "😀","😄","😁","😂","🙂","😉","😍","😘","😎","🤔",
            "😅","😢","😭","😡","😱","🥳","🤗","🙃","😴","🤩",
            "👍","👎","👏","🙏","💪","🤝","✌","👋","🔥","💯",
            "✨","🎉","❤","🧡","💛","💚","💙","💜","🖤","☕",
            "🍕","🎧","🌙","⭐","🚀","🐶","🌟","🥂",
        };

        public EmojiPicker()
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            BackColor = Ui.Panel;
            DoubleBuffered = true;
            // Keeps the docked grid and button one pixel off the edge, where OnPaint draws the
            // outline; the final ClientSize adds these 2 px to each side's length.
            Padding = new Padding(1);
            ClientSize = new Size(Ui.Scale(372), Ui.Scale(284));

            FlowLayoutPanel grid = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(Ui.Scale(10)),
                BackColor = Ui.Panel,
                WrapContents = true,
            };
            foreach (string glyph in Glyphs)
            {
                Button button = new EmojiButton(glyph)
                {
                    Text = glyph,
                    Size = new Size(Ui.Scale(42), Ui.Scale(42)),
                    Margin = new Padding(Ui.Scale(1)),
                    FlatStyle = FlatStyle.Flat,
                    BackColor = Ui.Panel,
                    ForeColor = Ui.Text,
                    TabStop = false,
                    Cursor = Cursors.Hand,
                };
                button.FlatAppearance.BorderSize = 0;
                button.FlatAppearance.MouseOverBackColor = Ui.PanelHover;
                button.Click += delegate
                {
                    // Picked is raised before Close, so its handler runs while the popup is still
                    // open.
                    if (Picked != null) Picked(glyph);
                    Close();
                };
                grid.Controls.Add(button);
            }
            Controls.Add(grid);

            Button media = new Button
            {
                Text = "Stickers and GIFs",
                Dock = DockStyle.Bottom,
                Height = Ui.Scale(38),
                BackColor = Ui.Card,
                ForeColor = Ui.Text,
                FlatStyle = FlatStyle.Flat,
            };
            media.Click += delegate
            {
                // Here Close comes first, so the popup is already closing when the MediaRequested
                // handler runs.
                Close();
                if (MediaRequested != null) MediaRequested();
            };
            Controls.Add(media);
            // The grid's 284 plus the button's 38 gives the 322 height.
            ClientSize = new Size(Ui.Scale(372) + 2, Ui.Scale(322) + 2);

            // Clicking outside the popup deactivates it and so closes it.
            Deactivate += delegate { Close(); };
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using (Pen pen = new Pen(Ui.Line, 1f))
            {
                // Width - 1 and Height - 1 keep the outline on the outermost pixel row, which the
                // 1 px padding leaves uncovered.
                e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
            }
        }
    }
}
