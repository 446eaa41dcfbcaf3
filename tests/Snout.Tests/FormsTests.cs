using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Snout.Tests
{
    public class FormsTests
    {
        // The dialog's options and accent go into the settings; the name only goes to the server.
        [Fact]
        public void SettingsApplyWritesOptionsAndAccentButNotTheName()
        {
            AppSettings settings = new AppSettings { DisplayName = "Ann", Accent = "#3390EC" };
            using (SettingsForm form = new SettingsForm(settings))
            {
                form.Show();
                foreach (CheckBox box in form.Controls.OfType<CheckBox>()) box.Checked = !box.Checked;
                form.Controls.OfType<FieldBox>().Single().Value = "  Bob ";
                form.Controls.OfType<Button>().First(b => b.BackColor.ToArgb() == System.Drawing.Color.FromArgb(0x8E, 0x6C, 0xEF).ToArgb()).PerformClick();
                form.ApplyTo(settings);
                Assert.Equal("Bob", form.DisplayNameValue);
                Assert.Equal("Ann", settings.DisplayName);
                Assert.Equal("#8E6CEF", settings.Accent);
                Assert.True(settings.AlwaysOnTop && settings.AutoStart && !settings.CloseToTray && !settings.Notifications);
            }
        }
    }
}
