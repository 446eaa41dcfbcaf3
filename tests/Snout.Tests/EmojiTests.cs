/*
 * Checks EmojiText: it matches a heart with and without U+FE0F, finds a picture for an emoji, and
 * splits measured text into emoji and text pieces. A second test checks that the app's assembly
 * embeds the two license texts and the call page.
 */
using System.Drawing;
using System.Linq;
using Xunit;

namespace Snout.Tests
{
    public class EmojiTests
    {
        // The picker's heart has no U+FE0F; typed text often has it. Both find one picture.
        [Fact]
        public void EmojiMatchesWithAndWithoutTheSelectorAndMeasuresAsOnePicture()
        {
            int length;
            // Match returns the emoji's canonical string and sets length to the characters it
            // used.
            Assert.Equal("\u2764", EmojiText.Match("\u2764", 0, out length));
            Assert.Equal(1, length);
            // The U+FE0F after the heart is taken into length 2 but left out of the result. The
            // "!" is not taken.
            Assert.Equal("\u2764", EmojiText.Match("\u2764\uFE0F!", 0, out length));
            Assert.Equal(2, length);
            Assert.Null(EmojiText.Match("Hi", 0, out length));
            Assert.NotNull(EmojiText.Image("\U0001F642"));

            // Measure splits at emoji, so "Hi" and the space after it come out as separate text
            // pieces and each emoji as its own piece.
            EmojiText.Layout layout = EmojiText.Measure("Hi \U0001F642\U0001F44D", SystemFonts.DefaultFont, 400);
            Assert.Equal(new[] { "\U0001F642", "\U0001F44D" }, layout.Pieces.Where(p => p.Emoji != null).Select(p => p.Emoji));
            Assert.Equal(new[] { "Hi", " " }, layout.Pieces.Where(p => p.Emoji == null).Select(p => p.Text));
        }

        // AboutForm lists every embedded Snout.License.* resource.
        [Fact]
        public void ThirdPartyLicencesAreEmbedded()
        {
            // The resources are looked up in the assembly that defines EmojiText, the app's own.
            string[] names = typeof(EmojiText).Assembly.GetManifestResourceNames();
            Assert.Contains("Snout.License.WebView2.txt", names);
            Assert.Contains("Snout.License.Twemoji.txt", names);
            Assert.Contains("Snout.Media.call.html", names);
        }
    }
}
