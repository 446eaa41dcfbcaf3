using System.Windows.Forms;
using System.Collections.Generic;

namespace Snout {
    sealed class ServerUser {
        public string Id { get; set; }
        public string Username { get; set; }
        public string DisplayName { get; set; }
        public string Salt { get; set; }
        public string Hash { get; set; }
        public string Color { get; set; }
        public long CreatedAt { get; set; }
    }
    sealed class ServerChat {
        public string Id { get; set; }
        public string Kind { get; set; }
        public List<string> Members { get; set; }
        public long CreatedAt { get; set; }
    }
    sealed class ServerMessage {
        public string Id { get; set; }
        /// <summary>
        /// Position in the store-wide sequence, used for ordering and read tracking.
        /// </summary>
        public long Seq { get; set; }
        public string ChatId { get; set; }
        public string SenderId { get; set; }
        public string SenderName { get; set; }
        public string Text { get; set; }
        public long At { get; set; }
        /// <summary>
        /// Id of a ServerMedia item, or null for a plain text message.
        /// </summary>
        public string MediaId { get; set; }
        /// <summary>
        /// Id of the message of the same chat that this one answers, or null.
        /// </summary>
        public string ReplyToId { get; set; }
        public bool Edited { get; set; }
        public bool Deleted { get; set; }
        /// <summary>
        /// Taken from the store's Seq counter at the last edit or deletion, so sync carries the
        /// change; 0 for a message never changed.
        /// </summary>
        public long UpdatedSeq { get; set; }
    }
    /// <summary>
    /// A sticker or GIF of the server's shared media library; Data is the file in Base64.
    /// </summary>
    sealed class ServerMedia {
        public string Id { get; set; }
        public string Kind { get; set; }
        public string Name { get; set; }
        public string Data { get; set; }
    }
    sealed class ServerStore {
        public List<ServerUser> Users { get; set; }
        public List<ServerChat> Chats { get; set; }
        public List<ServerMessage> Messages { get; set; }
        public List<ServerMedia> Media { get; set; }
        /// <summary>
        /// Maps sign-in tokens to accounts.
        /// </summary>
        public Dictionary<string, string> Tokens { get; set; }
        /// <summary>
        /// Read positions per key, held as sequence numbers.
        /// </summary>
        public Dictionary<string, long> Read { get; set; }
        /// <summary>
        /// Running counter; each stored message takes its Seq from here so messages have a total
        /// order.
        /// </summary>
        public long Seq { get; set; }
    }
    // Starts Snout: the settings, the server when this machine hosts it, the sign-in, then the
    // main window; a sign-out brings the sign-in back.
    internal static class Program
    {
        public static void Run(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            AppSettings settings = SettingsStore.Load();
            Ui.SetAccent(settings.Accent);
            // An address given at start is the server from now on.
            if (args.Length > 0)
            {
                settings.ServerUrl = args[0];
                SettingsStore.Save(settings);
            }

            // Another Snout on this machine may already host the port; then this one is only its
            // client.
            if (SnoutApi.IsLoopback(settings.ServerUrl))
            {
                string error;
                if (!LocalServer.TryStart(SnoutApi.PortOf(settings.ServerUrl, 8788), SettingsStore.DataDirectory, settings.ListenAll, out error))
                {
                    Log.Write("The server was not hosted here (" + error + "); going on as a client of " + settings.ServerUrl + ".");
                }
            }

            try
            {
                while (true)
                {
                    if (string.IsNullOrEmpty(settings.Token))
                    {
                        using (LoginForm login = new LoginForm(settings))
                        {
                            if (login.ShowDialog() != DialogResult.OK)
                            {
                                return;
                            }
                        }
                    }
                    using (MainForm main = new MainForm(settings, new SnoutApi(settings.ServerUrl) { Token = settings.Token }))
                    {
                        Application.Run(main);
                        if (!main.SignOutRequested)
                        {
                            return;
                        }
                    }
                }
            }
            finally
            {
                LocalServer.Stop();
            }
        }
    }
}
