using System;
using System.IO;
using System.Web.Script.Serialization;

namespace Snout
{
    // What Snout remembers between runs: the server, the session and the
    // window's look and place.
    internal sealed class AppSettings
    {
        public string ServerUrl { get; set; }
        public string Token { get; set; }
        public string UserId { get; set; }
        public string Username { get; set; }
        public string DisplayName { get; set; }
        /// <summary>
        /// A "#RRGGBB" string, handed to Ui.SetAccent.
        /// </summary>
        public string Accent { get; set; }
        public bool AlwaysOnTop { get; set; }
        public bool AutoStart { get; set; }
        public bool CloseToTray { get; set; } = true;
        public bool Notifications { get; set; } = true;
        public bool TrayTipShown { get; set; }
        /// <summary>
        /// int.MinValue in X or Y means no position was saved yet.
        /// </summary>
        public int WindowX { get; set; } = int.MinValue;
        public int WindowY { get; set; } = int.MinValue;
        public int WindowWidth { get; set; }
        public int WindowHeight { get; set; }
        /// <summary>
        /// When set, the hosted server listens on every network interface instead of loopback
        /// only, so other machines can join.
        /// </summary>
        public bool ListenAll { get; set; }
    }

    internal static class SettingsStore
    {
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

        /// <summary>
        /// The Snout folder in the per-user application data folder. The log, the media runtime
        /// and the hosted server keep their files here too.
        /// </summary>
        public static string DataDirectory
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Snout"); }
        }

        private static string FilePath
        {
            get { return Path.Combine(DataDirectory, "settings.json"); }
        }

        // A missing or unreadable file gives the defaults.
        public static AppSettings Load()
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    AppSettings settings = Json.Deserialize<AppSettings>(File.ReadAllText(FilePath));
                    if (settings != null)
                    {
                        return settings;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Write("Could not read the settings; using the defaults.", ex);
            }
            return new AppSettings();
        }

        public static void Save(AppSettings settings)
        {
            try
            {
                Directory.CreateDirectory(DataDirectory);
                File.WriteAllText(FilePath, Json.Serialize(settings));
            }
            catch (Exception ex)
            {
                Log.Write("Could not save the settings.", ex);
            }
        }
    }
}
