using System.Net.Sockets;
using System.Collections.Generic;
using System.Security.Cryptography;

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
    }
    sealed class ServerStore {
        public List<ServerUser> Users { get; set; }
        public List<ServerChat> Chats { get; set; }
        public List<ServerMessage> Messages { get; set; }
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
}
