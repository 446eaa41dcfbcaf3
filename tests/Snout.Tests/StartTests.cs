/*
 * Checks start-up. The hosted server answers Ping and registration. TryStart on the hosting port
 * succeeds, while another port with the same data directory is refused as "already running".
 * Settings load with defaults, survive a save, and fall back to defaults when settings.json is
 * unreadable.
 */
using System.IO;
using Xunit;

namespace Snout.Tests
{
    [Collection("server")]
    public class StartTests
    {
        // Program hosts the server on the address's port; a second Snout on this machine is only
        // its client.
        [Fact]
        public void HostedServerAnswersAndASecondStartIsRefused()
        {
            SnoutApi api = new SnoutApi(TestServer.Url);
            Assert.True(api.Ping().Ok);
            Assert.False(string.IsNullOrEmpty(TestServer.NewUser("starter").Token));

            string error;
            // The port already hosted by this process counts as started.
            Assert.True(LocalServer.TryStart(LocalServer.Port, TestServer.DataDirectory, false, out error));
            // A second server on the same data directory is refused, and the error text says so.
            Assert.False(LocalServer.TryStart(LocalServer.Port + 1, TestServer.DataDirectory, false, out error));
            Assert.Contains("already running", error);
        }

        [Fact]
        public void SettingsComeBackFromTheDataFolder()
        {
            Assert.StartsWith(TestServer.DataDirectory, SettingsStore.DataDirectory);
            AppSettings settings = SettingsStore.Load();
            // A fresh load gives WindowX int.MinValue, which the window tests read as no saved
            // place.
            Assert.Equal(int.MinValue, settings.WindowX);
            Assert.True(settings.CloseToTray && settings.Notifications && !settings.ListenAll);

            settings.ServerUrl = TestServer.Url;
            settings.Accent = "#E17076";
            settings.WindowX = 40;
            SettingsStore.Save(settings);
            AppSettings loaded = SettingsStore.Load();
            Assert.Equal(TestServer.Url, loaded.ServerUrl);
            Assert.Equal("#E17076", loaded.Accent);
            Assert.Equal(40, loaded.WindowX);

            // An unreadable settings.json makes Load return defaults, with no ServerUrl, rather
            // than throw.
            File.WriteAllText(Path.Combine(SettingsStore.DataDirectory, "settings.json"), "{ not json");
            Assert.Null(SettingsStore.Load().ServerUrl);
        }
    }
}
