/*
 * Finds emoji in text using PNG images packed in an embedded zip, whose file names are
 * hyphen-separated hex code points, and draws them inline with ordinary text. The static
 * constructor builds a lookup from each emoji's string, with U+FE0F removed, to its zip entry.
 * Match uses that lookup for longest-first matching, and Image decodes and caches the bitmaps.
 * Measure splits text into word, space and emoji pieces and wraps them to a width, and Draw paints
 * that Layout at an origin with the same font. EmojiButton paints one emoji the same way.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using System.Windows.Forms;

namespace Snout {
    static class EmojiText {
        /// <summary>
        /// Keys have every U+FE0F removed, so text with and without that selector finds the same
        /// entry.
        /// </summary>
        static readonly Dictionary<string, ZipArchiveEntry> Entries = new Dictionary<string, ZipArchiveEntry>();
        static readonly Dictionary<string, Image> Images = new Dictionary<string, Image>();
        /// <summary>
        /// Stays open for the life of the process, because Image opens entries only when first
        /// asked.
        /// </summary>
        static readonly ZipArchive Archive;
        /// <summary>
        /// Longest span of text, in UTF-16 chars, that Match tries; stays 0 when the resource is
        /// missing, so Match then finds nothing.
        /// </summary>
        static int _maxLength;

        static EmojiText() {
            Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Snout.Res.Emoji.zip");
            if (stream == null) return;
            Archive = new ZipArchive(stream, ZipArchiveMode.Read);
            foreach (ZipArchiveEntry entry in Archive.Entries) {
                if (!entry.Name.EndsWith(".png", StringComparison.Ordinal)) continue;
                StringBuilder sequence = new StringBuilder();
                // E.g. "1f600.png" gives code point 0x1F600, which becomes a surrogate pair of two
                // chars.
                foreach (string part in Path.GetFileNameWithoutExtension(entry.Name).Split('-')) sequence.Append(char.ConvertFromUtf32(int.Parse(part, NumberStyles.HexNumber)));
                string key = sequence.ToString().Replace("\uFE0F", "");
                Entries[key] = entry;
                // Uses the length before U+FE0F is stripped, plus 4; e.g. 2 + 4 = 6 for that file.
                _maxLength = Math.Max(_maxLength, sequence.Length + 4);
            }
        }

        public static string Match(string text, int start, out int length) {
            length = 0;
            char first = text[start];
            // Cheap reject: only chars at or above U+2000, digits, '#', '*', '©' and '®' may start
            // a match.
            if (first < 0x2000 && !char.IsDigit(first) && first != '#' && first != '*' && first != '©' && first != '®') return null;
            int max = Math.Min(_maxLength, text.Length - start);
            // Tries the longest span first, so a multi-code-point sequence wins over its first
            // emoji alone; length counts chars of the original text, U+FE0F included.
            for (int count = max; count > 0; count--) {
                string key = text.Substring(start, count).Replace("\uFE0F", "");
                if (!Entries.ContainsKey(key)) continue;
                length = count;
                return key;
            }
            return null;
        }

        public static Image Image(string key) {
            Image image;
            if (Images.TryGetValue(key, out image)) return image;
            ZipArchiveEntry entry;
            if (!Entries.TryGetValue(key, out entry)) return null;
            // Copied into a new Bitmap so the image no longer depends on the entry stream, which
            // is closed here.
            using (Stream stream = entry.Open()) using (Image source = System.Drawing.Image.FromStream(stream)) image = new Bitmap(source);
            // Caps the cache at 256 by disposing and removing the first key the dictionary
            // enumerates before adding the new one.
            if (Images.Count >= 256) {
                string oldest = null;
                foreach (string cachedKey in Images.Keys) { oldest = cachedKey; break; }
                Images[oldest].Dispose();
                Images.Remove(oldest);
            }
            Images[key] = image;
            return image;
        }

        public static Layout Measure(string text, Font font, int maxWidth) {
            Layout layout = new Layout();
            int x = 0;
            int y = 0;
            int emojiSize = Ui.Scale(20);
            // Line height fits the taller of font and emoji plus 2 scaled pixels; e.g. a 15 px
            // font and 20 px emoji give 22 when Scale leaves values unchanged.
            int lineHeight = Math.Max(font.Height, emojiSize) + Ui.Scale(2);
            text = (text ?? "").Replace("\r", "");
            for (int index = 0; index < text.Length; ) {
                // A newline records the finished line's width and starts the next line.
                if (text[index] == '\n') { layout.Width = Math.Max(layout.Width, x); x = 0; y += lineHeight; index++; continue; }
                int length;
                string match = Match(text, index, out length);
                string word;
                // Without an emoji here, a piece is one whitespace char or a run of non-whitespace
                // that stops before whitespace or the next emoji.
                if (match != null) word = null; else {
                    int start = index++;
                    if (!char.IsWhiteSpace(text[start])) {
                        int emojiLength;
                        while (index < text.Length && !char.IsWhiteSpace(text[index])) {
                            if (Match(text, index, out emojiLength) != null) break;
                            // Steps over a surrogate pair as a unit so Match is never tried on its
                            // low half.
                            index += char.IsSurrogatePair(text, index) ? 2 : 1;
                        }
                    }
                    word = text.Substring(start, index - start);
                }
                if (match != null) index += length;
                // An emoji takes its square plus 2 scaled pixels.
                int width = match == null ? Advance(word, font, lineHeight) : emojiSize + Ui.Scale(2);
                // A word wider than the whole line is broken by text element, wrapping wherever
                // the next element would pass maxWidth.
                if (width > maxWidth && word != null) {
                    TextElementEnumerator characters = StringInfo.GetTextElementEnumerator(word);
                    while (characters.MoveNext()) {
                        string character = characters.GetTextElement();
                        int charWidth = Advance(character, font, lineHeight);
                        if (x + charWidth > maxWidth && x > 0) { layout.Width = Math.Max(layout.Width, x); x = 0; y += lineHeight; }
                        layout.Pieces.Add(new Piece { Text = character, Bounds = new Rectangle(x, y, charWidth, lineHeight) });
                        x += charWidth;
                    }
                    continue;
                }
                // Wraps when the piece does not fit, unless the line is still empty, so an
                // over-wide emoji still gets a line of its own.
                if (x + width > maxWidth && x > 0) { layout.Width = Math.Max(layout.Width, x); x = 0; y += lineHeight; }
                // A space that would start a line is dropped.
                if (x == 0 && word != null && string.IsNullOrWhiteSpace(word)) continue;
                layout.Pieces.Add(new Piece { Text = word, Emoji = match, Bounds = new Rectangle(x, y, width, lineHeight) });
                x += width;
            }
            // Width is at least 1 even for empty text, and Height always counts the last line.
            layout.Width = Math.Max(1, Math.Max(layout.Width, x));
            layout.Height = y + lineHeight;
            return layout;
        }

        public static void Draw(Graphics graphics, Layout layout, Point origin, Font font, Color color) {
            foreach (Piece piece in layout.Pieces) {
                Rectangle area = piece.Bounds;
                area.Offset(origin);
                if (piece.Emoji != null) {
                    int size = Ui.Scale(20);
                    graphics.DrawImage(Image(piece.Emoji), new Rectangle(area.X, area.Y + (area.Height - size) / 2, size, size));
                    continue;
                }
                // Gives the text room beyond its measured advance before drawing into the box.
                area.Width += Ui.Scale(8);
                TextRenderer.DrawText(graphics, piece.Text, font, area, color, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }
        }

        static int Advance(string text, Font font, int lineHeight) {
            const TextFormatFlags flags = TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding;
            Size proposed = new Size(int.MaxValue, lineHeight);
            // Measures the text followed by a bar, minus the bar alone, so trailing whitespace
            // counts toward the advance; clamped at 0.
            return Math.Max(0, TextRenderer.MeasureText(text + "|", font, proposed, flags).Width - TextRenderer.MeasureText("|", font, proposed, flags).Width);
        }

        /// <summary>
        /// A piece has either Text or Emoji set; Bounds are relative to the layout's top left.
        /// </summary>
        internal sealed class Piece { public string Text; public string Emoji; public Rectangle Bounds; }
        internal sealed class Layout { public int Width; public int Height; public readonly List<Piece> Pieces = new List<Piece>(); }
    }

    sealed class EmojiButton : Button {
        readonly string _glyph;
        public EmojiButton(string glyph) { _glyph = glyph; AccessibleName = glyph; }
        protected override void OnPaint(PaintEventArgs e) {
            // The hover colour is picked from the cursor position at paint time.
            e.Graphics.Clear(ClientRectangle.Contains(PointToClient(Cursor.Position)) ? Ui.PanelHover : Ui.Panel);
            int length;
            string key = EmojiText.Match(_glyph, 0, out length);
            // A glyph that doesn't start with a known emoji leaves only the background.
            if (key == null) return;
            int size = Ui.Scale(30);
            e.Graphics.DrawImage(EmojiText.Image(key), new Rectangle((Width - size) / 2, (Height - size) / 2, size, size));
        }
    }
}
